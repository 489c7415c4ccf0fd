/*
 * Grants a customer free PerfectFit products by creating zero-price orders that are already
 * approved, committed and executed. The handler validates the command and loads the publisher's
 * non-deleted products that match the requested codes, each with only this customer's live orders.
 * ValidateShopProducts then checks the loaded products, and one order per product is added and
 * saved in a single SaveChangesAsync. A rule failure throws a ValidationException before anything
 * is written.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.ShopManagement.Contracts.ShopOrders.PerfectFit.CreateCustomerFreeShopProducts;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.ShopManagement.ShopOrders.PerfectFit.CreateCustomerFreeShopProducts;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;

    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Validation runs before the query, so an empty or blank code list never reaches the
        // database.
        new Validator().ValidateAndThrow(request);

        // The filtered Include loads only this customer's non-deleted orders for this publisher.
        // The duplicate check below depends on those orders.
        var products = await _dbContext.ShopProducts
            .NotDeleted()
            .AsNoTracking()
            .Include(x => x.ShopOrders.Where(o => o.CustomerId == request.CustomerId
                                                       && o.PublisherId == request.PublisherId
                                                       && o.DeletedAt == null )
                                                              )
            .Where(x => request.ShopProductsCodes.Contains(x.Code)
                        && x.PublisherId == request.PublisherId)
            .ToListAsync();

        // A single timestamp keeps every date column and the active-window check consistent.
        var utcNow = DateTime.UtcNow;
        // Duplicate codes fail this check. For example, ["A","A"] matches one product, and 1 ≠ 2
        // raises InvalidShopProducts.
        ValidateShopProducts(products, utcNow, request.ShopProductsCodes.Count);

        // The Select is lazy and runs only when AddRange enumerates it, so each product gets a
        // fresh Guid.
        var newShopOrders = products
            .Select(x => new ShopOrder
            {
                Id = Guid.NewGuid(),
                PublisherId = request.PublisherId,
                ShopProductId = x.Id,
                CustomerId = request.CustomerId,
                Price = 0,
                Currency = x.Currency,
                CheckStatus = ShopOrderCheckStatus.Approved,
                CommitmentStatus = ShopOrderCommitmentStatus.Committed,
                CreatedAt = utcNow,
                UpdatedAt = utcNow,
                CheckedAt = utcNow,
                ExecutedAt = utcNow,
                CommittedAt = utcNow
            });
        _dbContext.AddRange(newShopOrders);
        await _dbContext.SaveChangesAsync();
    }

    private void ValidateShopProducts(List<PublisherBackend.Storage.Models.Shop.ShopProduct> products, DateTime utcNow, int requestedCount)
    {
        if (products.Empty())
        {
            ThrowValidationException("ShopProductsNotFound");
        }
        
        // An existing order on any requested product rejects the whole request, so a partial grant
        // cannot happen.
        if (products.Any(x => x.ShopOrders.Any()))
        {
            ThrowValidationException("ShopOrderAlreadyExist");
        }
        
        // This counts products that are active, inside their start and finish window (both bounds
        // exclusive), of type PerfectFit and without a stock limit. For example, with three codes,
        // if one of the three products has StockLimit 5, then 2 ≠ 3 and the request fails.
        if (products
                .Where(x => x.IsActive)
                .Where(x => (x.StartedAt == null || x.StartedAt.Value < utcNow)
                            && (x.FinishedAt == null || x.FinishedAt.Value > utcNow))
                .Where(x => x.ProductType == ProductType.PerfectFit)
                .Where(x => x.StockLimit == null)
                .ToList()
                .Count != requestedCount)
        {
            ThrowValidationException("InvalidShopProducts");
        }

        // The failure is reported against the property name "@" rather than a command field.
        void ThrowValidationException(string error)
        {
            throw new ValidationException(new List<FluentValidation.Results.ValidationFailure>
            {
                new ("@", error)
            });
        }
    }
}
