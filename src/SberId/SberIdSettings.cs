/*
 * Holds client credentials, a certificate password, a base address and a redirect URI, bound from
 * the configuration section named by ConfigPath.
 */
namespace PublisherBackend.CustomerManagement.SberId;

public class SberIdSettings
{
    public const string ConfigPath = "sberIdSettings";

    public string ClientId { get; set; } = null!;

    public string ClientSecret { get; set; } = null!;

    public string CertificatePassword { get; set; } = null!;

    public string BaseAddress { get; set; } = null!;

    public string RedirectUri { get; set; } = null!;
}
