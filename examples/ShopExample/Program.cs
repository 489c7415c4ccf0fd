// The shop module as the back end's host uses it: settings, wiring, schema, then one order from creation to approval.
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PublisherBackend;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.ShopManagement;
using PublisherBackend.ShopManagement.ExcelExporter;
using PublisherBackend.ShopManagement.Locking;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;
using Orders = PublisherBackend.ShopManagement.ShopOrders;
using Products = PublisherBackend.ShopManagement.ShopProduct.Management;

// Runs the shop module end to end against the backend's stub wiring. Settings come from
// appsettings.json, then environment variables, which override it. The services get the stubs, the
// MediatR handlers from both marker assemblies, a singleton locker and a scoped Excel exporter.
// After the schema exists, an admin creates a product and the customer's RUB balance is credited.
// The customer then orders the product and the admin approves the order. Finally, the customer's
// order page, the admin's list and the remaining balance are printed.
var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .AddEnvironmentVariables()
    .Build();

var services = new ServiceCollection();
services.AddPublisherBackendStubs(configuration);
services.AddMediatR(typeof(AssemblyMarker), typeof(PublisherBackendStubs));
services.AddSingleton<IShopLocker, ShopLocker>();
services.AddScoped<IShopOrderExcelExporter, ShopOrderExcelExporter>();
// With await using, the provider is disposed asynchronously when the top-level program ends; Send
// below captures it.
await using var provider = services.BuildServiceProvider();

// Each request runs in its own scope, disposed once the awaited Send completes, so scoped services
// a handler resolves are not shared between requests.
async Task<T> Send<T>(IRequest<T> request)
{
    using var scope = provider.CreateScope();
    return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
}

// This must run before the first Send, in its own scope; EnsureCreatedAsync creates the database
// and its tables only if they do not exist yet.
using (var scope = provider.CreateScope())
    await scope.ServiceProvider.GetRequiredService<PublisherBackendDbContext>().Database.EnsureCreatedAsync();

var publisherId = Guid.NewGuid();
const string customerId = "customer-1";

var product = await Send(new Products.Create.Command(publisherId, "t-shirt", "T-shirt", 300, "RUB", null, null,
    "A T-shirt with the logo", null, true, true, 10, 1, null, null, false, ProductType.Ordinary, false,
    FieldFormFillingType.Unknown, null));
// Code, Price, Currency and StockLimit are read back from the handler's result, not from the
// arguments above.
Console.WriteLine($"Admin created {product.Code} for {product.Price} {product.Currency}, {product.StockLimit} in stock");

// The credit is applied before the order command is sent, on the same customer, currency and
// publisher.
await provider.GetRequiredService<ICustomerBalanceCalculator>().IncrementCustomerBalance(customerId, "RUB", 1000, publisherId);
// The last argument is null, with null! silencing the nullable warning.
var order = await Send(new Orders.Create.Command(publisherId, customerId, product.Id, null!));
Console.WriteLine($"{customerId} ordered it: order {order.Id}, {order.ShopOrderStatus}");

// The admin sets the order's check status to Approved, passing null for the last argument.
await Send(new Orders.Management.Update.Command(order.Id, publisherId, ShopOrderCheckStatus.Approved, null));

// The page is filtered by both publisher and customer, and TotalCount is printed alongside its
// items.
var page = await Send(new Orders.GetPage.Query { PublisherId = publisherId, CustomerId = customerId });
Console.WriteLine($"{customerId}'s orders ({page.TotalCount}):");
foreach (var item in page.Items)
    Console.WriteLine($"  {item.CreatedAt:u}  {item.ShopProduct.Name}  {item.Price} {item.Currency}  {item.ShopOrderStatus}");

var list = await Send(new Orders.Management.GetList.Query { PublisherId = publisherId });
Console.WriteLine("Admin's order list:");
foreach (var item in list)
    Console.WriteLine($"  {item.Id}  {item.CustomerId}  {item.ShopProduct.Name}  {item.CheckStatus}  checked {item.CheckedAt:u}");
// The balance result is indexed by the currency code "RUB".
Console.WriteLine($"Balance left: {(await provider.GetRequiredService<ICustomerBalanceCalculator>().GetCustomerBalance(customerId, publisherId, true))["RUB"]} RUB");
