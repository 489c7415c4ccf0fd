/*
 * Checks whether a customer may order an already loaded shop product. The first rule checks that
 * the product is active, inside its time window and not admin-only for a non-admin request, then
 * checks stock. The second rule enforces the per-customer order limit by counting that customer's
 * existing orders in the database.
 */
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PublisherBackend.PromoCode.Contracts.PromoCodes.GetAvailableCount;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Create;

public class InternalValidator : AbstractValidator<InternalValidationRequest>
{
    public InternalValidator(PublisherBackendDbContext dbContext, IMediator mediator)
    {
        RuleFor(x => x)
            .Must(
                (request, _) =>
                {
                    // The window is exclusive: a product that starts exactly now, or finishes
                    // exactly now, is treated as unavailable and reported as notFound.
                    var now = DateTime.UtcNow;

                    if (!request.Product.IsActive) return false;
                    if (request.Product.StartedAt.HasValue && request.Product.StartedAt.Value >= now) return false;
                    if (request.Product.FinishedAt.HasValue && request.Product.FinishedAt.Value <= now) return false;

                    return !request.Product.OrderAvailableOnlyByAdmin || request.RequestedFromAdmin;
                })
            .WithName("productId")
            .WithMessage("notFound")
            .MustAsync(async (request, c) =>
            {
                var available = true;
                // For promo-code products, stock is the count of available codes in the group
                // named in the product's JSON properties; if no count entry comes back, null > 0
                // is false, so the product is out of stock.
                if (request.Product.ProductType == ProductType.PromoCode)
                {
                    available =
                        (await mediator.Send(new Query(
                            request.PublisherId,
                            new List<Guid>
                            {
                                JsonConvert.DeserializeObject<PromoCodeProductProperties>(request.Product.Properties)!
                                    .PromoGroupId
                            }
                        ), default)).FirstOrDefault()?.Count > 0;
                }

                // A stock limit, when set, must be positive; with no limit, stock is not
                // restricted.
                if (available && request.Product.StockLimit.HasValue)
                {
                    available = request.Product.StockLimit > 0;
                }

                return available;
            })
            .WithName("@")
            .WithMessage("productIsOutOfStock");

        RuleFor(x => x)
            .MustAsync(async (request, ct) =>
            {
                if (!request.Product.OrdersPerCustomerLimit.HasValue)
                {
                    return true;
                }

                // Only live orders count, so deleted, disapproved and uncommitted ones are left
                // out. With a limit of 2 and one counted order, 1 < 2 passes; a second counted
                // order makes it fail.
                var customersCountOfOrders =
                    await dbContext.ShopOrders
                        .AsNoTracking()
                        .NotDeleted()
                        .Where(x => x.ShopProductId == request.Product.Id &&
                                    x.CustomerId == request.CustomerId &&
                                    x.DeletedAt == null &&
                                    x.CheckStatus != ShopOrderCheckStatus.Disapproved &&
                                    x.CommitmentStatus != ShopOrderCommitmentStatus.Uncommitted)
                        .CountAsync(ct);

                return customersCountOfOrders < request.Product.OrdersPerCustomerLimit;
            })
            .WithName("@")
            .WithMessage("maximumCustomerOrdersReached");
    }
}
