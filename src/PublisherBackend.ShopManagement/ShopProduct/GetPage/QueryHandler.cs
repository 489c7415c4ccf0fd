/*
 * Builds one page of a publisher's currently orderable shop products and tags each one with an
 * availability status. Handle keeps active, in-window products that are not admin-only, and for a
 * known customer also loads that customer's counted orders and balance. It then counts, pages,
 * passes the promo-code items to PromoCodeStockLimitHelper, and maps each product through
 * GetStatus.
 */
using Core.Contracts;
using Core.Serialization;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.ShopManagement.ShopProduct.Helpers;
using PublisherBackend.Storage.Models.Shop;
using PublisherBackend.Storage;

namespace PublisherBackend.ShopManagement.ShopProduct.GetPage;

public class QueryHandler(
    PublisherBackendDbContext dbContext,
    IMediator mediator,
    IJsonObjectConverter<Dictionary<string, ShopProductImage>> imagesDictionaryConverter,
    IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>>> imagesForLocalizationDictionaryConverter,
    ICustomerBalanceCalculator customerBalanceCalculator) : IRequestHandler<Query, PageableReadOnlyCollection<ShopProductPageItem>>
{
    public async Task<PageableReadOnlyCollection<ShopProductPageItem>> Handle(Query request,
        CancellationToken cancellationToken)
    {
        // Captured once so every product window is checked against the same instant. Both bounds
        // are strict, so a product starting exactly now is excluded.
        var now = DateTime.UtcNow;
        var isAuthorizedCustomer = !string.IsNullOrEmpty(request.CustomerId);
        // Balance stays null for anonymous callers, and GetStatus reads it only behind the
        // isAuthorizedCustomer guard.
        var balance = isAuthorizedCustomer ? await customerBalanceCalculator.GetCustomerBalance(request.CustomerId!, request.PublisherId, true) : null;
        
        var q = dbContext.ShopProducts
            .NotDeleted()
            .AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId && x.IsActive && 
                        (x.StartedAt == null || x.StartedAt < now) && 
                        (x.FinishedAt == null || now < x.FinishedAt) &&
                        !x.OrderAvailableOnlyByAdmin);

        if (isAuthorizedCustomer)
        {
            // Loads only this customer's orders that are not deleted, disapproved or uncommitted.
            // GetStatus counts these against OrdersPerCustomerLimit.
            q = q.Include(x => x.ShopOrders.Where(o =>
                o.CustomerId == request.CustomerId && o.DeletedAt == null && o.CheckStatus != ShopOrderCheckStatus.Disapproved && o.CommitmentStatus != ShopOrderCommitmentStatus.Uncommitted));
        }

        q = q.OrderBy(x => x.SortOrder);

        // Counted before Skip and Take, so the total covers every matching product, not just this
        // page.
        var count = await q.CountAsync(cancellationToken);

        var (page, pageSize) = request.As<IPageableRequest>().GetNormalizedValues();

        // With page 2 and pageSize 30, the first 60 sorted rows are skipped.
        q = q.Skip((int)(page * pageSize)).Take((int)pageSize);

        var items = await q.ToArrayAsync(cancellationToken);

        // Runs only on the promo-code products of this page, after they are loaded and before
        // mapping.
        await PromoCodeStockLimitHelper.RetrieveAsync(items.Where(x => x.ProductType == ProductType.PromoCode).ToList(), mediator, request.PublisherId);
        
        return new PageableReadOnlyCollection<ShopProductPageItem>(count, items.Select(x => new ShopProductPageItem(x,
            !string.IsNullOrEmpty(x.Images)
                ? imagesDictionaryConverter.Deserialize(x.Images)
                : [],
            !string.IsNullOrEmpty(x.ImagesForLocalization)
                ? imagesForLocalizationDictionaryConverter.Deserialize(x.ImagesForLocalization)
                : [],
            null,
            GetStatus(x, isAuthorizedCustomer, balance))));
    }

    /// <summary>
    /// The first matching check wins, so zero stock outranks a purchase limit, which outranks a
    /// balance shortfall. A null StockLimit is not treated as out of stock.
    /// </summary>
    private ProductAvailabilityStatus GetStatus(Storage.Models.Shop.ShopProduct db, bool isAuthorizedCustomer,
        Dictionary<string, long> customerBalance)
    {
        if (db.StockLimit is 0)
        {
            return ProductAvailabilityStatus.NotInStock;
        }
        
        if (isAuthorizedCustomer)
        {
            // With OrdersPerCustomerLimit 2 and two counted orders, the limit is reached.
            if (db.OrdersPerCustomerLimit is not null && db.OrdersPerCustomerLimit <=
                db.ShopOrders.Count(x =>
                    x.DeletedAt == null && x.CheckStatus != ShopOrderCheckStatus.Disapproved &&
                    x.CommitmentStatus != ShopOrderCommitmentStatus.Uncommitted))
            {
                return ProductAvailabilityStatus.CustomerPurchaseLimit;
            }
        }

        // A currency missing from the balance counts as insufficient, and so does a balance of 50
        // against a price of 100.
        if (isAuthorizedCustomer && (!customerBalance.ContainsKey(db.Currency) || customerBalance[db.Currency] < db.Price))
        {
            return ProductAvailabilityStatus.InsufficientFunds;
        }

        return ProductAvailabilityStatus.AvailableToOrder;
    }
}
