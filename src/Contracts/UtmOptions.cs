/*
 * Plain settable holder of six nullable strings for traffic-source tags, such as source, campaign,
 * promo and click id.
 */
namespace PublisherBackend.CustomerManagement.Contracts;

public sealed class UtmOptions
{
    public string? Source { get; set; }
    public string? SourceReg { get; set; }
    public string? Campaign { get; set; }
    public string? Promo { get; set; }
    public string? ClickId { get; set; }
    public string? Wmid { get; set; }
}
