namespace PublisherBackend.CustomerManagement.Contracts.Info;

// Config hub value "customerManagement.communicationChannelsVerification", with the module's options as fallback.
public sealed class CommunicationChannelsVerificationConfig
{
    public ChannelVerificationConfig Email { get; set; } = new();
}

public sealed class ChannelVerificationConfig
{
    public bool IsEnabled { get; set; }
}
