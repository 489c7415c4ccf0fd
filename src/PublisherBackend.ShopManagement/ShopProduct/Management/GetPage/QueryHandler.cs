/*
 * Returns one page of a publisher's shop products that are not marked deleted, filtered and sorted
 * by the request's criteria. Handle builds a single untracked query, narrows it in FilterEntities,
 * orders it in SortEntities, counts the matches and then fetches only the requested page.
 * Promo-code products on that page are passed to PromoCodeStockLimitHelper before each entity is
 * mapped to a ResultElement.
 */
using Core.Contracts;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Extensions;
using PublisherBackend.ShopManagement.ShopProduct;
using PublisherBackend.ShopManagement.ShopProduct.Helpers;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.GetPage;

public class QueryHandler(PublisherBackendDbContext dbContext, IMediator mediator) : IRequestHandler<Query, PageableReadOnlyCollection<ResultElement>>
{
    public async Task<PageableReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
    {
        var query = dbContext.ShopProducts
           .NotDeleted()
           .AsNoTracking()
           .Where(x => x.PublisherId == request.PublisherId);

        // Filtering must come before counting and paging, so that the total and the page both
        // cover only the matching rows.
        query = FilterEntities(request, query);
        query = SortEntities(request, query);

        // Counted before Skip/Take, so the total covers every matching row rather than just this
        // page.
        var totalElements = await query.CountAsync(cancellationToken);

        var (page, pageSize) = request.As<IPageableRequest>().GetNormalizedValues();

        // The page number is zero-based: page 2 with pageSize 20 skips 40 rows and takes rows 41
        // to 60.
        query = query
           .Skip((int)(page * pageSize))
           .Take((int)pageSize);

        var entities = await query.ToListAsync(cancellationToken);

        // Only promo-code entities of the current page go to the helper, and this runs before
        // mapping, so anything it sets on them is in place when each ResultElement is built.
        await PromoCodeStockLimitHelper.RetrieveAsync(
            entities.Where(x => x.ProductType == ProductType.PromoCode).ToList(),
            mediator,
            request.PublisherId);

        return new PageableReadOnlyCollection<ResultElement>(
            totalElements,
            entities.Select(x => new ResultElement(x)));
    }

    private IQueryable<Storage.Models.Shop.ShopProduct> FilterEntities(Query request, IQueryable<Storage.Models.Shop.ShopProduct> query)
    {
        // Each filter is added only when its field is given, and all given filters combine with
        // AND; a null, empty or whitespace-only text leaves that field unfiltered.
        if (!string.IsNullOrWhiteSpace(request.Code))
        {
            // ILike is a case-insensitive LIKE, and the surrounding % signs make this a substring
            // match anywhere in Code.
            query = query.Where(x => EF.Functions.ILike(x.Code, $"%{request.Code}%"));
        }

        if (!string.IsNullOrWhiteSpace(request.Name))
        {
            query = query.Where(x => EF.Functions.ILike(x.Name, $"%{request.Name}%"));
        }

        if (request.StartedAtFrom.HasValue)
        {
            // Both bounds are inclusive, so a product starting exactly at StartedAtFrom or
            // StartedAtTo still matches.
            query = query.Where(x => x.StartedAt >= request.StartedAtFrom);
        }

        if (request.StartedAtTo.HasValue)
        {
            query = query.Where(x => x.StartedAt <= request.StartedAtTo);
        }

        if (request.FinishedAtFrom.HasValue)
        {
            query = query.Where(x => x.FinishedAt >= request.FinishedAtFrom);
        }

        if (request.FinishedAtTo.HasValue)
        {
            query = query.Where(x => x.FinishedAt <= request.FinishedAtTo);
        }

        if (request.IsActive.HasValue)
        {
            query = query.Where(x => x.IsActive == request.IsActive.Value);
        }

        if (request.IsDeliverable.HasValue)
        {
            query = query.Where(x => x.IsDeliverable == request.IsDeliverable.Value);
        }

        return query;
    }

    private IQueryable<Storage.Models.Shop.ShopProduct> SortEntities(Query request, IQueryable<Storage.Models.Shop.ShopProduct> query)
    {
        // With no direction given, sorting is ascending.
        var sortDirection = request.SortDirection ?? Core.Contracts.SortDirectionType.Asc;

        // A missing or unlisted SortBy falls back to SortOrder, so the page order is always
        // defined before Skip/Take.
        return request.SortBy switch
        {
            SortType.CreatedAt => query.OrderByWithOrderDirection(x => x.CreatedAt, sortDirection),
            SortType.UpdatedAt => query.OrderByWithOrderDirection(x => x.UpdatedAt, sortDirection),
            SortType.SortOrder => query.OrderByWithOrderDirection(x => x.SortOrder, sortDirection),
            SortType.Code => query.OrderByWithOrderDirection(x => x.Code, sortDirection),
            SortType.Name => query.OrderByWithOrderDirection(x => x.Name, sortDirection),
            SortType.StartedAt => query.OrderByWithOrderDirection(x => x.StartedAt, sortDirection),
            SortType.FinishedAt => query.OrderByWithOrderDirection(x => x.FinishedAt, sortDirection),
            SortType.IsDeliverable => query.OrderByWithOrderDirection(x => x.IsDeliverable, sortDirection),
            SortType.StockLimit => query.OrderByWithOrderDirection(x => x.StockLimit, sortDirection),
            _ => query.OrderByWithOrderDirection(x => x.SortOrder, sortDirection)
        };
    }
}
