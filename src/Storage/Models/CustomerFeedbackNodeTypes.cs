/*
 * Enums for the kind of a feedback node and the place a submission is sent. EF stores these enums
 * by numeric value, so the members after Public are not new kinds but second names for existing
 * values.
 */
namespace PublisherBackend.Storage.Models;

public enum CustomerFeedbackNodeDestinationType
{
    /// <summary>
    /// None is 0, which is the value of an unset DestinationType.
    /// </summary>
    None,
    Email,
    Omnidesk
}

public enum CustomerFeedbackNodeType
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
    SelectReceiptToInput,
    MaskInput,
    NumberInput,
    LaborInspectorate,
    ReceiptsInputNotRequired,
    Public,

    // The names under which the submission validators and the content builder read the same kinds.
    Input = EmailInput,
    InputEmail = EmailInput,
    Phone = PhoneInput,
    PhoneNumberInput = PhoneInput,
    Files = FilesInput,
    AttachmentsInput = FilesInput,
    SelectReceiptWithPositions = SelectReceiptWithPositionsInput,
    ReceiptsInput = SelectReceiptWithPositionsInput,
    TextInput = SinglelineTextInput,
    /// <summary>
    /// A member added after this line with no explicit value would get SelectOneOfInput + 1, which
    /// is the value of SinglelineTextInput, and so would silently become another alias.
    /// </summary>
    SelectOneOf = SelectOneOfInput
}
