/*
 * Title text per publisher for a string type and an integer level, the same pair a CustomerTag can
 * carry.
 */
namespace PublisherBackend.Storage.Models.CustomerProperties.Tags;

public class TagTitle
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string Type { get; set; }
    public int Level { get; set; }
    public string Title { get; set; }
}
