// Stand-in for the back end's scenario events contracts: the event model and the events API's HTTP client,
// whose base address is the config hub's "eventsApiUrl".
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;

namespace PublisherBackend.Scenarios.Events;

public class Event
{
    public string Id { get; set; } = null!;
    public string CustomerId { get; set; } = null!;
    public Guid PublisherId { get; set; }
    public string Type { get; set; } = null!;
    public JObject Definition { get; set; } = null!;
}

public static class EventHttpClientFactoryExtensions
{
    public static async Task<HttpClient> CreateEventHttpClient(this IHttpClientFactory factory, IConfigHubClient configHub, Guid publisherId)
    {
        var client = factory.CreateClient(nameof(Event));
        client.BaseAddress = new Uri(await configHub.GetString("eventsApiUrl", publisherId)
                                     ?? throw new InvalidOperationException("eventsApiUrl is not set"));
        return client;
    }
}
