/*
 * Soft-deletes one shop order of a publisher. Unless the order was disapproved, it returns the
 * price to the customer's balance, puts one unit back into limited stock and announces the balance
 * change. Locks are taken in the order shop order, customer balance, then product, and each is
 * released when its using scope ends.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using GenerateBalanceUpdatedEvent = PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalanceUpdatedEvent;
using PublisherBackend.ShopManagement.Locking;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;
using Core.Exceptions;
using FluentValidation;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.Delete;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IShopLocker _shopLocker;
    private readonly ICustomerBalanceCalculator _customerBalanceCalculator;
    private readonly IMediator _mediator;


    public CommandHandler(
        PublisherBackendDbContext dbContext,
        IShopLocker shopLocker,
        ICustomerBalanceCalculator customerBalanceCalculator,
        IMediator mediator)
    {
        _dbContext = dbContext;
        _shopLocker = shopLocker;
        _customerBalanceCalculator = customerBalanceCalculator;
        _mediator = mediator;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // The order lock is held for the whole method, covering both exit paths below.
        using var shopOrderLock = await _shopLocker.TryLockOrderById(request.ShopOrderId);

        // Only a non-deleted order owned by the request's publisher qualifies, and anything else
        // raises NotFoundException.
        var order = await _dbContext.ShopOrders
                        .NotDeleted()
                        .Include(x => x.ShopProduct)
                        .SingleOrDefaultAsync(x => x.Id == request.ShopOrderId
                                                   && x.PublisherId == request.PublisherId, cancellationToken: default)
                    ?? throw new NotFoundException();

        // Approved orders and orders with any commitment status cannot be deleted, and they fail
        // as a validation error on id.
        if (order.CheckStatus == ShopOrderCheckStatus.Approved || order.CommitmentStatus is not null)
        {
            throw new ValidationException([new FluentValidation.Results.ValidationFailure("id", "invalid")]);
        }

        var utcNow = DateTime.UtcNow;
        order.UpdatedAt = utcNow;
        order.DeletedAt = utcNow;
        // For disapproved orders only the soft-delete timestamps are saved, and no balance, stock
        // or event work follows.
        if (order.CheckStatus == ShopOrderCheckStatus.Disapproved)
        {
            await _dbContext.SaveChangesAsync(default);
            return;
        }

        using (await _customerBalanceCalculator.TryLockCustomerBalance(order.CustomerId, order.PublisherId))
        {
            using (await _shopLocker.TryLockProductById(order.ShopProductId))
            {
                // Credits the order price back in the order's currency.
                await _customerBalanceCalculator.IncrementCustomerBalance(
                    order.CustomerId,
                    order.Currency,
                    order.Price,
                    order.PublisherId);

                var shopProduct = await _dbContext.ShopProducts
                    .NotDeleted()
                    .FirstAsync(x => x.Id == order.ShopProductId && x.PublisherId == request.PublisherId, cancellationToken: default);
                
                // Products with a null StockLimit are left as they are, and a limit of 4 becomes
                // 5.
                if (shopProduct.StockLimit is not null)
                {
                    shopProduct.StockLimit += 1;
                    shopProduct.UpdatedAt = DateTime.UtcNow;
                }

                // One save persists the soft delete and the stock change together, before the
                // event is sent.
                await _dbContext.SaveChangesAsync(default);

                await _mediator.Send(
                    new GenerateBalanceUpdatedEvent.Command(
                        order.PublisherId,
                        order.CustomerId,
                        order.Currency),
                    default);
            }
        }
    }
}
