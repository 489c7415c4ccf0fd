// Stand-in for the back end's config hub client: reads Microsoft.Extensions.Configuration, section
// "ConfigHub:<publisherId>" for a publisher's own values, else "ConfigHub:Default".
using Microsoft.Extensions.Configuration;

namespace PublisherBackend.ConfigHub.Client;

public interface IConfigHubClient
{
    Task<string?> GetString(string key, Guid publisherId);
    Task<T> GetValue<T>(string path, Guid publisherId, bool required) where T : new();
    Task<PublisherEvents> GetPublisherEvents(Guid publisherId);
}

public class PublisherEvents
{
    public List<string> Events { get; set; } = new();
}

public class ConfigurationConfigHubClient(IConfiguration configuration) : IConfigHubClient
{
    public Task<string?> GetString(string key, Guid publisherId) => Task.FromResult(Section(key, publisherId).Value);

    public Task<T> GetValue<T>(string path, Guid publisherId, bool required) where T : new() =>
        Task.FromResult(Section(path, publisherId).Get<T>() ?? (required ? throw new KeyNotFoundException(path) : new T()));

    public Task<PublisherEvents> GetPublisherEvents(Guid publisherId) =>
        Task.FromResult(new PublisherEvents { Events = Section("events", publisherId).Get<List<string>>() ?? new() });

    private IConfigurationSection Section(string path, Guid publisherId)
    {
        var section = configuration.GetSection($"ConfigHub:{publisherId}:{path}");
        return section.Exists() ? section : configuration.GetSection($"ConfigHub:Default:{path}");
    }
}
