/*
 * Returns one page of a publisher's non-deleted shop orders, each paired with the fraud reports
 * about its customer. FilterEntities narrows the database query and SortEntities orders it. The
 * query is then counted and cut to the requested page. The customer ids of the loaded orders go
 * out in a single mediator request for fraud reports, which are then matched to orders in memory.
 * Entities are read without change tracking, and nothing is saved.
 */
using System.Collections.Immutable;
using Core.Contracts;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Extensions;
using PublisherBackend.FraudReportManagement.Contracts.Get;
using PublisherBackend.ShopManagement.ShopOrders.Extensions;
using PublisherBackend.Storage;
using MediatR;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.GetPage;

public class QueryHandler(PublisherBackendDbContext dbContext, IMediator mediator) : IRequestHandler<Query, PageableReadOnlyCollection<ShopOrder>>
{
    public async Task<PageableReadOnlyCollection<ShopOrder>> Handle(Query request, CancellationToken cancellationToken)
    {
        var query = dbContext.ShopOrders
            .Include(x => x.ShopProduct)
            .NotDeleted()
            .AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId);

        query = FilterEntities(request, query);
        query = SortEntities(request, query);
        // Counted after filtering but before Skip/Take, so TotalCount is the full number of
        // matching orders, not the page size.
        var count = await query.CountAsync(cancellationToken);

        var (page, pageSize) = request.As<IPageableRequest>().GetNormalizedValues();
        // Page is zero-based here: page 2 with pageSize 30 skips 60 rows and takes rows 61 to 90.
        query = query
            .Skip((int)(page * pageSize))
            .Take((int)pageSize);

        var orders = await query.ToListAsync(cancellationToken);
        // One request covers every order on the page; customer ids may repeat when a customer has
        // several orders, and an empty page sends an empty list.
        var customersFraudReports = await mediator.Send(new PublisherBackend.FraudReportManagement.Contracts.Get.Query(
            request.PublisherId,
            new Dictionary<Core.Antifraud.FraudReportEntityType, List<string>>
            {
                { Core.Antifraud.FraudReportEntityType.Customer, orders.Select(x => x.CustomerId).ToList() }
            }
        ), cancellationToken);

        return new PageableReadOnlyCollection<ShopOrder>
        {
            TotalCount = (uint)count, Items = orders
                .Select(x => new ShopOrder(x,
                    customersFraudReports.Where(fr => fr.Value == x.CustomerId).ToList()))
                .ToImmutableList()
        };
    }

    private IQueryable<Storage.Models.Shop.ShopOrder> FilterEntities(Query request, IQueryable<Storage.Models.Shop.ShopOrder> query)
    {
        if (request.ShopProductId.HasValue)
        {
            query = query.Where(x => x.ShopProductId == request.ShopProductId);
        }

        if (!String.IsNullOrWhiteSpace(request.CustomerId))
        {
            query = query.Where(x => x.CustomerId == request.CustomerId);
        }

        if (request.CreatedAtFrom.HasValue)
        {
            // Both date bounds are inclusive, so equal From and To values keep orders created at
            // exactly that instant.
            query = query.Where(x => x.CreatedAt >= request.CreatedAtFrom);
        }

        if (request.CreatedAtTo.HasValue)
        {
            query = query.Where(x => x.CreatedAt <= request.CreatedAtTo);
        }

        if (!String.IsNullOrWhiteSpace(request.Currency))
        {
            query = query.Where(x => x.Currency == request.Currency);
        }

        if (request.ShopOrderStatus.HasValue)
        {
            query = query.Filter(request.ShopOrderStatus.Value);
        }

        return query;
    }

    private IQueryable<Storage.Models.Shop.ShopOrder> SortEntities(Query request, IQueryable<Storage.Models.Shop.ShopOrder> query)
    {
        // A missing direction means descending, and an unrecognised or missing SortBy falls back
        // to CreatedAt, so the default order is newest first.
        var orderDirection = request.SortDirection ?? SortDirectionType.Desc;

        return request.SortBy switch
        {
            SortType.CustomerId => query.OrderByWithOrderDirection(x => x.CustomerId, orderDirection),
            SortType.ExecutedAt => query.OrderByWithOrderDirection(x => x.ExecutedAt, orderDirection),
            SortType.CheckedAt => query.OrderByWithOrderDirection(x => x.CheckedAt, orderDirection),
            SortType.CreatedAt => query.OrderByWithOrderDirection(x => x.CreatedAt, orderDirection),
            SortType.UpdatedAt => query.OrderByWithOrderDirection(x => x.UpdatedAt, orderDirection),
            _ => query.OrderByWithOrderDirection(x => x.CreatedAt, orderDirection)
        };
    }
}
