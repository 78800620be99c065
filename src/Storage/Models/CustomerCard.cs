namespace PublisherBackend.Storage.Models;

public class CustomerCard
{
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public CustomerCardType Type { get; set; }
    public string? Number { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

// CustomerCardType is in stubs/CardRegistration.cs (the card-registration provider contract needs it; stubs/ cannot see src/).
