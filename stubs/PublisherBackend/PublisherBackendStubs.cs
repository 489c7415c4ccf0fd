// The host's part of the wiring for everything outside the shop module: storage on PostgreSQL, the Core
// replacements (JSON converter, RabbitMQ bus) and the in-memory replacements of the other back-end modules.
using Core.RabbitMqTransport;
using Core.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.FraudReportManagement.Contracts;
using PublisherBackend.PromoCode.Contracts;
using PublisherBackend.ReceiptManagement.Contracts;
using PublisherBackend.Storage;

namespace PublisherBackend;

public static class PublisherBackendStubs
{
    public static IServiceCollection AddPublisherBackendStubs(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(configuration);
        services.AddLogging();
        services.AddHttpClient();
        services.AddDbContext<PublisherBackendDbContext>(x => x.UseNpgsql(configuration.GetConnectionString("PublisherBackend")));
        services.AddSingleton(typeof(IJsonObjectConverter<>), typeof(JsonObjectConverter<>));
        services.AddSingleton(typeof(IBusPublisher<>), typeof(RabbitMqBusPublisher<>));
        services.AddSingleton<IConfigHubClient, ConfigurationConfigHubClient>();
        services.AddSingleton<ICustomerBalanceCalculator, InMemoryCustomerBalanceCalculator>();
        services.AddSingleton<InMemoryCustomers>();
        services.AddSingleton<InMemoryFraudReports>();
        services.AddSingleton<InMemoryReceipts>();
        services.AddSingleton<InMemoryPromoCodes>();
        return services;
    }
}
