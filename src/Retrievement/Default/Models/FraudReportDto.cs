/*
 * Fraud report shape used in customer listings. The page query fills only Type and Value and
 * leaves the other members at their defaults.
 */
using Core.Antifraud;

namespace PublisherBackend.CustomerManagement.Retrievement.Default.Models;

public class FraudReportDto
{
    public Guid Id { get; set; }
    public FraudReportEntityType Type { get; set; }
    public string Value { get; set; }
    public string Level { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
