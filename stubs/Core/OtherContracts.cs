// Stands in for the maker's shared contract libraries: Core.Antifraud, Core.CustomerProperties(.Storage),
// Core.Notification.Contracts, Core.OmnideskCommunication.Models and Core.CustomerCampaigns.Contracts.
using System.Security.Cryptography;
using System.Text;
using Core.Contracts;
using Core.CustomerCampaigns.Contracts;
using MediatR;

namespace Core.Antifraud
{
    public enum FraudIndicatorType
    {
        Customer
    }

    public enum FraudReportEntityType
    {
        Customer
    }

    public class FraudReport
    {
        public Guid Id { get; set; }
        public FraudReportEntityType Type { get; set; }
        public string Value { get; set; }
        public string Level { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}

namespace Core.CustomerProperties
{
    public enum CustomerPropertyKeys
    {
        Birthday,
        Gender
    }

    public interface ICustomerPropertyIdProvider
    {
        Guid Get(Guid publisherId, string customerId, CustomerPropertyKeys key);
    }

    // One stable id per publisher, customer and key.
    public sealed class CustomerPropertyIdProvider : ICustomerPropertyIdProvider
    {
        public Guid Get(Guid publisherId, string customerId, CustomerPropertyKeys key) =>
            new(MD5.HashData(Encoding.UTF8.GetBytes($"{publisherId:N}/{customerId}/{key}")));
    }
}

namespace Core.CustomerProperties.Storage
{
    public class StoredCustomerProperty
    {
        public Guid Id { get; set; }
        public Guid PublisherId { get; set; }
        public string CustomerId { get; set; }
        public CustomerPropertyKeys Key { get; set; }
        public string? Value { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}

namespace Core.Notification.Contracts
{
    public sealed class EmailNotification
    {
        public string Subject { get; set; }
        public string From { get; set; }
        public IEnumerable<string> To { get; set; }
        public string Content { get; set; }
        public string ContentType { get; set; }
        public IReadOnlyCollection<EmailAttachment>? Attachments { get; set; }
    }

    public sealed class EmailAttachment
    {
        public string Name { get; set; }
        public string MimeType { get; set; }
        public byte[] Data { get; set; }
    }
}

namespace Core.OmnideskCommunication.Models
{
    public sealed class PostTicketRequest
    {
        public Case Case { get; set; }
    }

    public sealed class Case
    {
        public string? UserCustomId { get; set; }
        public string? UserFullName { get; set; }
        public string? UserEmail { get; set; }
        public string? UserPhone { get; set; }
        public int GroupId { get; set; }
        public string? Subject { get; set; }
        public string? Content { get; set; }
        public string? ContentHtml { get; set; }
        public List<int> Labels { get; set; }
        public Dictionary<string, string> CustomFields { get; set; }
        public List<CaseAttachment>? Attachments { get; set; }
    }

    public sealed class CaseAttachment
    {
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public byte[] Content { get; set; }
    }
}

namespace Core.CustomerCampaigns.Contracts
{
    public enum CustomerCampaignPermission
    {
        Allowed,
        Denied
    }

    public sealed class CustomerCampaign
    {
        public string CampaignCode { get; set; }
        public DateTimeOffset? StartedAt { get; set; }
        public CustomerCampaignPermission? Permission { get; set; }
    }
}

namespace Core.CustomerCampaigns.Contracts.GetPage
{
    public sealed class Query : IRequest<PageableReadOnlyCollection<CustomerCampaign>>
    {
        public Guid PublisherId { get; set; }
        public string CustomerId { get; set; }
        public DateTimeOffset? StartedAtTo { get; set; }
    }

    // The customer's campaigns are the campaign permission requests that the module published (as the bus stand-in
    // recorded them) for that publisher and customer, started by StartedAtTo when it is given.
    public sealed class QueryHandler(Stubs.StubRecords records) : IRequestHandler<Query, PageableReadOnlyCollection<CustomerCampaign>>
    {
        public Task<PageableReadOnlyCollection<CustomerCampaign>> Handle(Query q, CancellationToken ct) =>
            Task.FromResult(records.Items.Select(r => r.Payload).OfType<PublisherBackend.PlatformSending.Contracts.CampaignPermissionRequest>()
                .Where(r => r.PublisherId == q.PublisherId && r.CustomerId == q.CustomerId && (q.StartedAtTo == null || r.StartedAt == null || r.StartedAt <= q.StartedAtTo))
                .Select(r => new CustomerCampaign
                {
                    CampaignCode = r.CampaignCode, StartedAt = r.StartedAt,
                    Permission = r.Permission == PublisherBackend.Platform.Contracts.Campaign.CustomerCampaignPermission.Deny
                        ? CustomerCampaignPermission.Denied : CustomerCampaignPermission.Allowed
                })
                .ToPageableReadOnlyCollection());
    }
}
