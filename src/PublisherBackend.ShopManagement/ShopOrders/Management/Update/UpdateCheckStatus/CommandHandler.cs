/*
 * Applies a check-status decision to a shop order of one publisher. The order is loaded with its
 * product, validated against its stored state, then stamped with the check time and new status.
 * Approval is saved and announced on the bus. Disapproval refunds the price to the customer
 * balance and returns a unit of limited stock under balance and product locks, then saves and
 * requests a balance-updated event.
 */
using Core.Exceptions;
using Core.RabbitMqTransport;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.ShopManagement.Locking;
using PublisherBackend.ShopOrderExecutor.Contracts.ShopOrderApproved;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;
using GenerateBalanceUpdatedEvent = PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalanceUpdatedEvent;
using Core.Storage.CommonInterfaces;
using Core.Storage.EntityFrameworkCore;
using CheckStatus = PublisherBackend.Storage.Models.Shop.ShopOrderCheckStatus;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.Update.UpdateCheckStatus;

public class CommandHandler(
    PublisherBackendDbContext _dbContext,
    IShopLocker _shopLocker,
    IBusPublisher<Event> _bus,
    ICustomerBalanceCalculator _customerBalanceCalculator,
    IMediator _mediator) : IRequestHandler<Command, PublisherBackend.Storage.Models.Shop.ShopOrder>
{
    public async Task<PublisherBackend.Storage.Models.Shop.ShopOrder> Handle(Command request, CancellationToken cancellationToken)
    {
        // The disposable from TryLockOrderById is disposed only when the method returns, so it
        // spans load, validation and save.
        using var lockItem = await _shopLocker.TryLockOrderById(request.ShopOrderId);
        // Matching PublisherId too makes another publisher's order a NotFoundException;
        // ShopProduct is included because the validator reads it.
        var order = await _dbContext.ShopOrders
                        .NotDeleted()
                        .Include(x => x.ShopProduct)
                        .SingleOrDefaultAsync(
                            x => x.Id == request.ShopOrderId
                                 && x.PublisherId == request.PublisherId)
                    ?? throw new NotFoundException();
        // Must run before CheckedAt is set, since the first rule rejects any order whose CheckedAt
        // is already non-null.
        new Validator(order).ValidateAndThrow(request);

        var now = DateTime.UtcNow;
        order.CheckedAt = now;
        order.UpdatedAt = now;
        order.CheckStatus = request.CheckStatus;

        switch (order.CheckStatus)
        {
            case CheckStatus.Approved:
                // Saving before publishing means the event describes an approval that is already
                // stored.
                await _dbContext.SaveChangesAsync();
                await _bus.Publish(
                    new Event(order.Id, order.CustomerId, order.Currency, request.PublisherId));
                break;
            case CheckStatus.Disapproved:
                // Both locks are held until the balance event is requested, covering the refund,
                // the stock change and the save.
                using (await _customerBalanceCalculator.TryLockCustomerBalance(
                           order.CustomerId,
                           order.PublisherId))
                using (await _shopLocker.TryLockProductById(
                           order.ShopProductId))
                {
                    await _customerBalanceCalculator.IncrementCustomerBalance(
                        customerId: order.CustomerId,
                        currency: order.Currency,
                        amount: order.Price,
                        order.PublisherId);

                    // FirstAsync throws if the product is deleted or belongs to another publisher.
                    var shopProduct = await _dbContext.ShopProducts
                                          .NotDeleted()
                                          .FirstAsync(
                                              x => x.Id == order.ShopProductId
                                                   && x.PublisherId == request.PublisherId);
                    // A null StockLimit is left untouched; otherwise the unit this order took is
                    // given back, e.g. 4 becomes 5.
                    if (shopProduct.StockLimit != null)
                    {
                        shopProduct.StockLimit += 1;
                        shopProduct.UpdatedAt = DateTime.UtcNow;
                    }

                    await _dbContext.SaveChangesAsync();

                    await _mediator.Send(
                        new GenerateBalanceUpdatedEvent.Command(order.PublisherId, order.CustomerId, order.Currency));
                }

                break;
        }

        return order;
    }
}
