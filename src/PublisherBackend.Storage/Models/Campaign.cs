namespace PublisherBackend.Storage.Models;

public class Campaign
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
}
