/*
 * Builds one EF Core query over a publisher's non-deleted shop orders, with each order's shop
 * product loaded, then narrows it, orders it and runs it once. Handle passes the same IQueryable
 * first through FilterEntities, which adds a Where clause only for each filter the request sets,
 * and then through SortEntities, which picks a single ordering column. The rows are mapped to
 * contract ShopOrder objects, each with an empty ResultElement list.
 */
using System.Collections.Immutable;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Extensions;
using PublisherBackend.FraudReportManagement.Contracts.Get;
using PublisherBackend.ShopManagement.ShopOrders.Extensions;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.GetList;

/// <summary>
/// Обработчик команды <see cref="Query"/>
/// </summary>
public sealed class QueryHandler : IRequestHandler<Query, ImmutableList<ShopOrder>>
{
    private PublisherBackendDbContext _dbContext;
    /// <summary>
    ///     Конструктор.
    /// </summary>
    /// <param name="dbContext">Контекст базы данных.</param>
    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <inheritdoc />
    public async Task<ImmutableList<ShopOrder>> Handle(Query request, CancellationToken ct)
    {
        // The publisher condition is always applied, so orders from other publishers are never
        // returned.
        var query = _dbContext.ShopOrders
            .Include(x => x.ShopProduct)
            .NotDeleted()
            .Where(x => x.PublisherId == request.PublisherId);

        query = FilterEntities(request, query);

        query = SortEntities(request, query);

        // The query runs in the database here. The mapping to ShopOrder then happens in memory,
        // not in SQL.
        return (await query.ToListAsync(ct))
            .Select(x => new ShopOrder(x, new List<ResultElement>()))
            .ToImmutableList();
    }

    /// <summary>
    /// Each filter that is set adds an AND condition, and with none set the query comes back
    /// unchanged. For example, setting ShopProductId and CustomerId adds two Where clauses.
    /// </summary>
    private IQueryable<Storage.Models.Shop.ShopOrder> FilterEntities(Query request, IQueryable<Storage.Models.Shop.ShopOrder> query)
    {
        if (request.ShopProductId.HasValue)
            query = query.Where(x => x.ShopProductId == request.ShopProductId);

        if (!string.IsNullOrWhiteSpace(request.CustomerId))
            query = query.Where(x => x.CustomerId == request.CustomerId);

        // Both date bounds are inclusive, so equal From and To values match only orders created at
        // that exact moment.
        if (request.CreatedAtFrom.HasValue)
            query = query.Where(x => x.CreatedAt >= request.CreatedAtFrom);

        if (request.CreatedAtTo.HasValue)
            query = query.Where(x => x.CreatedAt <= request.CreatedAtTo);

        if (!string.IsNullOrWhiteSpace(request.Currency))
            query = query.Where(x => x.Currency == request.Currency);

        if (request.ShopOrderStatus.HasValue)
            query = query.Filter(request.ShopOrderStatus.Value);

        return query;
    }

    private IQueryable<Storage.Models.Shop.ShopOrder> SortEntities(
        Query request,
        IQueryable<Storage.Models.Shop.ShopOrder> query)
    {
        // With no direction given, the default CreatedAt sort puts the newest orders first.
        var sortDirection = request.SortDirection ?? Core.Contracts.SortDirectionType.Desc;

        return request.SortBy switch
        {
            SortType.CustomerId => query.OrderByWithOrderDirection(x => x.CustomerId, sortDirection),
            SortType.ExecutedAt => query.OrderByWithOrderDirection(x => x.ExecutedAt, sortDirection),
            SortType.CheckedAt => query.OrderByWithOrderDirection(x => x.CheckedAt, sortDirection),
            SortType.CreatedAt => query.OrderByWithOrderDirection(x => x.CreatedAt, sortDirection),
            SortType.UpdatedAt => query.OrderByWithOrderDirection(x => x.UpdatedAt, sortDirection),
            _ => query.OrderByWithOrderDirection(x => x.CreatedAt, sortDirection)
        };
    }
}
