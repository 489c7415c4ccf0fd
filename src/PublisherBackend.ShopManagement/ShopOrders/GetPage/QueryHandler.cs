/*
 * Returns one page of a customer's shop orders for a publisher, leaving out deleted orders and
 * orders for exchange or permission products. An optional status filter and a sort on creation
 * time are applied before the total is counted and the page is cut. Each order is then mapped with
 * its product, whose stored image JSON is read into dictionaries.
 */
using Core.Contracts;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Extensions;
using PublisherBackend.ShopManagement.ShopOrders.Extensions;
using PublisherBackend.ShopManagement.ShopOrders.Helpers;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;
using Core.Serialization;

namespace PublisherBackend.ShopManagement.ShopOrders.GetPage;

public class QueryHandler(
    PublisherBackendDbContext dbContext,
    IJsonObjectConverter<Dictionary<string, ShopProductImage>> imagesDictionaryConverter,
    IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>>> imagesForLocalizationDictionaryConverter)
    : IRequestHandler<Query, PageableReadOnlyCollection<ResultElement>>
{

    public async Task<PageableReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
    {
        // The product is included because both the filter and the later mapping read its fields.
        var query = dbContext.ShopOrders
            .Include(x => x.ShopProduct)
            .NotDeleted()
            .AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId
                        && x.CustomerId == request.CustomerId
                        && x.ShopProduct.ProductType != ProductType.Exchange
                        && x.ShopProduct.ProductType != ProductType.Permission);

        if (request.ShopOrderStatus != null)
        {
            query = query.Filter(request.ShopOrderStatus.Value);
        }

        // With no direction given, the newest orders come first.
        query = query.OrderByWithOrderDirection(x => x.CreatedAt, request.SortDirection ?? SortDirectionType.Desc);

        // The count runs before Skip and Take, so TotalCount covers every matching order, not just
        // this page.
        var count = await query.CountAsync(cancellationToken);

        var (page, pageSize) = request.As<IPageableRequest>().GetNormalizedValues();
        // The page number is zero-based here: page 2 with size 10 skips 20 rows and takes 10.
        query = query
            .Skip((int)(page * pageSize))
            .Take((int)pageSize);
        
        var shopOrders = await query.ToListAsync(cancellationToken);

        // Image JSON is parsed in memory after loading, and an empty or null string yields an
        // empty dictionary.
        return new PageableReadOnlyCollection<ResultElement>
        {
            TotalCount = (uint)count,
            Items = shopOrders.Select(x => new ResultElement(
                x.Id,
                x.Price,
                x.Currency,
                x.CreatedAt,
                ShopOrderPageItemStatusRetriever.Retrieve(x),
                new ShopProductPageItem(x.ShopProduct,
                    !string.IsNullOrEmpty(x.ShopProduct.Images)
                        ? imagesDictionaryConverter.Deserialize(x.ShopProduct.Images)
                        : new Dictionary<string, ShopProductImage>(),
                    !string.IsNullOrEmpty(x.ShopProduct.ImagesForLocalization)
                        ? imagesForLocalizationDictionaryConverter.Deserialize(x.ShopProduct.ImagesForLocalization)
                        : new Dictionary<string, Dictionary<string, ShopProductImage>>()))).ToList()
        };
    }
}
