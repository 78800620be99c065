namespace PublisherBackend.CustomerManagement;
       
public enum NodeDestinationType
{
    None,
    Email,
    Omnidesk
}

public enum NodeType
{
    Unknown,
    Section,
    TextBlock,
    PhoneInput,
    EmailInput,
    SelectOneOfInput,
    SinglelineTextInput,
    MultilineTextInput,
    SelectReceiptWithPositionsInput,
    FilesInput,
    SubmitFeedbackButton,
    NextStep,
    SelectReceiptToInput
}
