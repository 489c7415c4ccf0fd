using FluentValidation;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Npgsql;
using RabbitMQ.Client;
using System.Text;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.ShopManagement.ExcelExporter;
using PublisherBackend.ShopManagement.Locking;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;
using Xunit;
using CreateProduct = PublisherBackend.ShopManagement.ShopProduct.Management.Create.Command;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PublisherBackend.ShopManagement.Tests;

[CollectionDefinition(nameof(ShopFixture))]
public class ShopCollection : ICollectionFixture<ShopFixture>;

/// <summary>The module wired as the host wires it, on a database of its own.</summary>
public sealed class ShopFixture : IAsyncLifetime
{
    public IConfigurationRoot Configuration { get; }
    public ServiceProvider Services { get; }

    public ShopFixture()
    {
        Configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:PublisherBackend"] = "Host=localhost;Username=postgres;Password=postgres;Database=postgres"
            })
            .AddEnvironmentVariables()
            .Build();
        Configuration["ConnectionStrings:PublisherBackend"] = new NpgsqlConnectionStringBuilder(Configuration.GetConnectionString("PublisherBackend"))
            { Database = $"shop_tests_{Guid.NewGuid():N}" }.ConnectionString;

        var services = new ServiceCollection();
        services.AddPublisherBackendStubs(Configuration);
        services.AddMediatR(typeof(AssemblyMarker), typeof(PublisherBackendStubs));
        services.AddSingleton<IShopLocker, ShopLocker>();
        services.AddScoped<IShopOrderExcelExporter, ShopOrderExcelExporter>();
        Services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Sends a request in a scope of its own, as the host does for each call.</summary>
    public async Task<T> Send<T>(IRequest<T> request)
    {
        using var scope = Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    public async Task Send(IRequest request)
    {
        using var scope = Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IMediator>().Send((object)request);
    }

    public async Task<T> Db<T>(Func<PublisherBackendDbContext, Task<T>> query)
    {
        using var scope = Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<PublisherBackendDbContext>());
    }

    public static async Task<string[]> Errors(Func<Task> action) =>
        (await Assert.ThrowsAsync<ValidationException>(action)).Errors.Select(x => x.ErrorMessage).ToArray();

    public static CreateProduct Product(Guid publisherId, string code = "product") => new(publisherId, code, "Name", 100, "RUB",
        null, null, "Description", "Hint", true, false, null, null, null, null, false, ProductType.Ordinary, false,
        FieldFormFillingType.Unknown, null);

    public Task Credit(Guid publisherId, string customerId, long amount, string currency = "RUB") =>
        Get<ICustomerBalanceCalculator>().IncrementCustomerBalance(customerId, currency, amount, publisherId);

    public async Task<long> Balance(Guid publisherId, string customerId, string currency = "RUB") =>
        (await Get<ICustomerBalanceCalculator>().GetCustomerBalance(customerId, publisherId, true)).GetValueOrDefault(currency);

    public Task<ShopOrders.ShopOrderInfo> Order(Guid publisherId, string customerId, Guid productId, object? fieldForm = null) =>
        Send(new ShopOrders.Create.Command(publisherId, customerId, productId, fieldForm == null ? null! : Newtonsoft.Json.Linq.JObject.FromObject(fieldForm)));

    /// <summary>Takes every message waiting on the RabbitMQ queue of <typeparamref name="T"/>.</summary>
    public async Task<List<T>> TakeMessages<T>()
    {
        var factory = new ConnectionFactory { Uri = new Uri(Configuration.GetConnectionString("RabbitMq") ?? "amqp://guest:guest@localhost:5672/") };
        await using var connection = await factory.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        var messages = new List<T>();
        while (await channel.BasicGetAsync(typeof(T).FullName!, true) is { } message)
            messages.Add(JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(message.Body.Span))!);
        return messages;
    }

    public Task InitializeAsync() => Db(db => db.Database.EnsureCreatedAsync());

    public async Task DisposeAsync()
    {
        await Db(db => db.Database.EnsureDeletedAsync());
        await Services.DisposeAsync();
    }
}
