/*
 * Changes a shop order's commitment status under locks and applies the side effects of that
 * change. The order is locked, loaded for its publisher, validated against its current state, then
 * stamped with the new status and time. Committed saves the order, then posts a
 * CustomerGetShopProduct event to the publisher's event endpoint if the publisher subscribes to
 * it. Uncommitted refunds the order price to the customer balance, returns one unit to a limited
 * product stock, saves, and sends a balance-updated command. Any other status is only saved, and
 * event failures are logged rather than rethrown, so they never undo the saved change.
 */
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Contracts.Get;
using PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalanceUpdatedEvent;
using PublisherBackend.Model.Enums;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.ShopManagement.Locking;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.Update.UpdateCommitmentStatus;

public sealed record Command(Guid ShopOrderId, Guid PublisherId, ShopOrderCommitmentStatus CommitmentStatus) : IRequest<PublisherBackend.Storage.Models.Shop.ShopOrder>;

public class CommandHandler : IRequestHandler<Command, PublisherBackend.Storage.Models.Shop.ShopOrder>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IShopLocker _shopLocker;
    private readonly ICustomerBalanceCalculator _customerBalanceCalculator;
    private readonly IConfigHubClient _configHub;
    private readonly IMediator _mediator;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<CommandHandler> _logger;
    private const string EventName = "CustomerGetShopProduct";

    public CommandHandler(
        PublisherBackendDbContext dbContext,
        IShopLocker shopLocker,
        ICustomerBalanceCalculator customerBalanceCalculator,
        IConfigHubClient configHub,
        IMediator mediator,
        IHttpClientFactory httpClientFactory,
        ILogger<CommandHandler> logger)
    {
        _dbContext = dbContext;
        _shopLocker = shopLocker;
        _customerBalanceCalculator = customerBalanceCalculator;
        _configHub = configHub;
        _mediator = mediator;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }


    public async Task<PublisherBackend.Storage.Models.Shop.ShopOrder> Handle(Command request, CancellationToken cancellationToken)
    {
        // The using declaration holds the order lock until Handle returns, so it covers the load,
        // the validation and every save below.
        using var _ = await _shopLocker.TryLockOrderById(request.ShopOrderId);

        var order = await _dbContext.ShopOrders
            .NotDeleted()
            .Include(x => x.ShopProduct)
            .SingleOrDefaultAsync(x => x.Id == request.ShopOrderId && x.PublisherId == request.PublisherId) ??
                    throw new Core.Exceptions.NotFoundException();

        // This validator is built from the loaded order, so its checks can depend on the order's
        // current state and not only on the request.
        new Validator(order).ValidateAndThrow(request);

        var now = DateTime.UtcNow;
        order.CommitmentStatus = request.CommitmentStatus;
        // CommittedAt is stamped for every new status, including Uncommitted.
        order.CommittedAt = now;

        if (request.CommitmentStatus != ShopOrderCommitmentStatus.Uncommitted)
        {
            await _dbContext.SaveChangesAsync();

            if (request.CommitmentStatus == ShopOrderCommitmentStatus.Committed)
            {
                await SendCustomerGetShopProductEvent(order);
            }
        }
        else
        {
            // The customer balance lock is taken before the product lock, and both stay held until
            // the refund, the stock change and the save are done.
            using var __ = await _customerBalanceCalculator.TryLockCustomerBalance(order.CustomerId, order.PublisherId);
            using var ___ = await _shopLocker.TryLockProductById(order.ShopProductId);

            // The refund adds the order's price, in the order's currency, back to the customer's
            // balance.
            await _customerBalanceCalculator.IncrementCustomerBalance(order.CustomerId, order.Currency, order.Price, order.PublisherId);

            var product = await _dbContext.ShopProducts.FirstAsync(x => x.Id == order.ShopProductId && x.PublisherId == request.PublisherId);

            // Only a product with a non-null StockLimit gets its unit back, for example 4 becomes
            // 5. A null limit is left as it is.
            if (product.StockLimit != null)
            {
                product.StockLimit = product.StockLimit + 1;
                product.UpdatedAt = DateTime.UtcNow;
            }

            // This save persists the new order status together with any stock change.
            await _dbContext.SaveChangesAsync();

            await _mediator.Send(new PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalanceUpdatedEvent.Command(order.PublisherId, order.CustomerId, order.Currency));
        }

        return order;
    }

    private async Task SendCustomerGetShopProductEvent(PublisherBackend.Storage.Models.Shop.ShopOrder order)
    {
        // Clearing the product's back-reference to its orders stops JObject.FromObject from
        // walking from the order to its product and back into its orders.
        order.ShopProduct.ShopOrders = null;

        try
        {
            var publisherEvents = await _configHub.GetPublisherEvents(order.PublisherId);

            // The event is sent only when the publisher's configured event list contains
            // CustomerGetShopProduct.
            if (publisherEvents.Events.Empty() || !publisherEvents.Events.Contains(EventName))
            {
                return;
            }

            var definition = JObject.FromObject(order);
            await AddCustomerEmailToDefinition(definition, order.PublisherId, order.CustomerId, order.Id);

            var newEvent = new Event
            {
                Id = Guid.NewGuid().ToString("N"),
                CustomerId = order.CustomerId,
                PublisherId = order.PublisherId,
                Type = EventName,
                Definition = definition,
            };

            var content = new StringContent(JsonConvert.SerializeObject(newEvent), System.Text.Encoding.UTF8, "application/json");
            var client = await _httpClientFactory.CreateEventHttpClient(_configHub, order.PublisherId);
            // The response is not inspected, so only exceptions reach the catch below.
            await client.PostAsync("/v4/events", content);
        }
        catch (Exception e)
        {
            _logger.LogError("Exception while processing event '{eventName}' for publisher '{publisherId}'. {exc}", EventName, order.PublisherId, e);
        }
    }

    private async Task AddCustomerEmailToDefinition(JObject definition, Guid publisherId, string customerId, Guid orderId)
    {
        try
        {
            // The communications query's Value is a JSON string deserialized into DefEmail. A null
            // result leaves customerEmail null, and the email is then omitted.
            var customerEmail = JsonConvert.DeserializeObject<DefEmail>((await _mediator.Send(
                    new PublisherBackend.CustomerCommunications.Contracts.Get.Query(customerId, publisherId, CustomerCommunicationType.Email, null, true)))
                .Value)?.Email;
            if (!string.IsNullOrEmpty(customerEmail))
            {
                definition.Add("customerEmail", JToken.FromObject(customerEmail));
            }
        }
        catch (Exception e)
        {
            // Failures are logged here so that the event is still sent, only without
            // customerEmail.
            _logger.LogError("Can't add customer email to event {EventName} for publisher {PublisherId}, order id {OrderId}. Error {Error}"
                , EventName, publisherId, orderId, e);
        }
    }
}
