/*
 * Creates a shop order under locks, charging the customer the product's price. Handle validates
 * the request, locks the customer balance, checks the global shop rules, locks the product, loads
 * it and runs the internal validator. It then checks or credits funds, debits the price, lowers
 * the stock limit and saves the new order. Last, it raises a balance-updated command, publishes an
 * approval event for approved orders and maps the order to a ShopOrderInfo.
 */
using System.Diagnostics;
using MediatR;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PublisherBackend.BalanceCalculation;
using GenerateBalanceUpdatedEvent = PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalanceUpdatedEvent;
using PublisherBackend.ShopManagement.GetShopGlobalRules;
using PublisherBackend.ShopManagement.Locking;
using PublisherBackend.ShopManagement.ShopOrders.Helpers;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;
using Core.Exceptions;
using Core.RabbitMqTransport;
using Core.Serialization;
using Core.Storage.EntityFrameworkCore;
using PublisherBackend.Extensions.JsonReader;
using PublisherBackend.ShopOrderExecutor.Contracts.ShopOrderApproved;

namespace PublisherBackend.ShopManagement.ShopOrders.Create;

/// <summary>
/// Each stage is timed separately, because the stopwatch is restarted after each log line.
/// </summary>
public class CommandHandler : IRequestHandler<Command, ShopOrderInfo>
{
    private readonly ICustomerBalanceCalculator _customerBalanceCalculator;
    private readonly IShopLocker _shopLocker;
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly IBusPublisher<Event> _bus;
    private readonly IJsonObjectConverter<Dictionary<string, ShopProductImage>> _imagesDictionaryConverter;
    private readonly IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>>> _imagesForLocalizationDictionaryConverter;
    private readonly ILogger<CommandHandler> _logger;

    public CommandHandler(
        ICustomerBalanceCalculator customerBalanceCalculator,
        IShopLocker shopLocker,
        PublisherBackendDbContext dbContext,
        IMediator mediator,
        IBusPublisher<Event> bus,
        IJsonObjectConverter<Dictionary<string, ShopProductImage>> imagesDictionaryConverter,
        IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>>> imagesForLocalizationDictionaryConverter,
        ILogger<CommandHandler> logger)
    {
        _customerBalanceCalculator = customerBalanceCalculator;
        _shopLocker = shopLocker;
        _dbContext = dbContext;
        _mediator = mediator;
        _bus = bus;
        _imagesDictionaryConverter = imagesDictionaryConverter;
        _imagesForLocalizationDictionaryConverter = imagesForLocalizationDictionaryConverter;
        _logger = logger;
    }

    public async Task<ShopOrderInfo> Handle(Command request, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        // Request validation runs before any lock is taken, so an invalid request never waits on a
        // lock.
        await new Validator(_dbContext).ValidateAndThrowAsync(request);
        _logger.LogInformation($"Validate request {sw.Elapsed}");
        sw.Restart();
        // The using declarations hold both locks until Handle returns, which covers the balance
        // check, the debit and the save.
        using var customerBalanceLock = await _customerBalanceCalculator.TryLockCustomerBalance(request.CustomerId, request.PublisherId);
        _logger.LogInformation($"Lock balance {sw.Elapsed}");
        sw.Restart();
        (await _mediator.Send(new Query(request.PublisherId, request.CustomerId))).ValidateAndThrow();
        _logger.LogInformation($"Check global rules {sw.Elapsed}");
        sw.Restart();
        using var productLock = await _shopLocker.TryLockProductById(request.ProductId);
        _logger.LogInformation($"Lock product {sw.Elapsed}");
        sw.Restart();
        // The lookup also filters by PublisherId, so a product from another publisher gives
        // NotFoundException rather than an order.
        var product = await _dbContext.ShopProducts.NotDeleted().SingleOrDefaultAsync(x => x.Id == request.ProductId && x.PublisherId == request.PublisherId) ??
                      throw new NotFoundException();
        // This validator needs the loaded product, so it can only run after the product lock and
        // lookup.
        await new InternalValidator(_dbContext, _mediator).ValidateAndThrowAsync(new (request.CustomerId, product, request.PublisherId, request.RequestedFromAdmin));
        _logger.LogInformation($"Internal validator {sw.Elapsed}");
        sw.Restart();
        // For an auto-creatable accrual the price is first credited and then debited below, so the
        // net change is zero: a price of 100 goes +100, then −100.
        if (request.IsAutoCreatableCustomerAccrual)
        {
            await _customerBalanceCalculator.IncrementCustomerBalance(request.CustomerId, product.Currency, product.Price, request.PublisherId);
        }
        else
        {
            // A missing currency key counts as insufficient funds, as does a smaller balance: 50
            // against a price of 100 throws a validation failure keyed "@".
            var customerBalance = await _customerBalanceCalculator.GetCustomerBalance(request.CustomerId, request.PublisherId, true);
            if (!customerBalance.ContainsKey(product.Currency) || customerBalance[product.Currency] < product.Price)
            {
                throw new ValidationException(new List<FluentValidation.Results.ValidationFailure>
                {
                    new("@", "insufficientFunds")
                });
            }
        }
        _logger.LogInformation($"Check balance {sw.Elapsed}");
        sw.Restart();
        // This debit runs on both paths above.
        await _customerBalanceCalculator.IncrementCustomerBalance(request.CustomerId, product.Currency, -product.Price, request.PublisherId);
        _logger.LogInformation($"Increment balance {sw.Elapsed}");
        sw.Restart();
        var now = DateTime.UtcNow;
        // A null stock limit stays null, while a limit of 5 becomes 4.
        product.StockLimit = product.StockLimit is null ? null : (product.StockLimit - 1);
        product.UpdatedAt = DateTime.UtcNow;
        var dbOrder = new ShopOrder
        {
            Id = Guid.NewGuid(),
            PublisherId = request.PublisherId,
            ShopProductId = product.Id,
            CustomerId = request.CustomerId,
            Price = product.Price,
            Currency = product.Currency,
            CheckStatus = product.AllowAutoApproveOrder ? ShopOrderCheckStatus.Approved : request.CheckStatus,
            CreatedAt = now,
            UpdatedAt = now,
            FieldForm = request.FieldForm?.ToString()
        };
        // CheckedAt is set only for approved orders and reuses the same timestamp as CreatedAt.
        dbOrder.CheckedAt = dbOrder.CheckStatus == ShopOrderCheckStatus.Approved ? now : null;
        _dbContext.Add(dbOrder);
        await _dbContext.SaveChangesAsync();
        // The balance-updated command is sent only after the save, so it follows the persisted
        // debit.
        await _mediator.Send(new GenerateBalanceUpdatedEvent.Command(request.PublisherId, request.CustomerId, product.Currency));
        _logger.LogInformation($"Save order {sw.Elapsed}");
        sw.Restart();
        // Only approved orders are published to the order executor; any other status produces no
        // event.
        if (dbOrder.CheckStatus == ShopOrderCheckStatus.Approved && dbOrder.CheckedAt != null)
        {
            await _bus.Publish(new Event(dbOrder.Id, dbOrder.CustomerId, dbOrder.Currency, request.PublisherId));
        }
        _logger.LogInformation($"Publish to executor {sw.Elapsed}");
        sw.Restart();

        // Empty or null image strings become empty dictionaries, while stored FieldForm and
        // Properties JSON is reloaded through LowerCasePropertyNameJsonReader.
        return new ShopOrderInfo(dbOrder.Id,
            dbOrder.Price,
            dbOrder.Currency,
            dbOrder.CreatedAt,
            ShopOrderPageItemStatusRetriever.Retrieve(dbOrder),
            new ShopProductPageItem(
                dbOrder.ShopProduct,
                !string.IsNullOrEmpty(dbOrder.ShopProduct.Images)
                    ? _imagesDictionaryConverter.Deserialize(dbOrder.ShopProduct.Images)
                    : new (),
                !string.IsNullOrEmpty(dbOrder.ShopProduct.ImagesForLocalization)
                    ? _imagesForLocalizationDictionaryConverter.Deserialize(dbOrder.ShopProduct.ImagesForLocalization)
                    : new ()),
            !string.IsNullOrEmpty(dbOrder.FieldForm) ? JObject.Load(new LowerCasePropertyNameJsonReader(new StringReader(dbOrder.FieldForm))) : null,
            !string.IsNullOrEmpty(dbOrder.Properties) ? JObject.Load(new LowerCasePropertyNameJsonReader(new StringReader(dbOrder.Properties))) : null);
    }
}
