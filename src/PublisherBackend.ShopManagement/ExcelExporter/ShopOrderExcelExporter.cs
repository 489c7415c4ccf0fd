/*
 * Builds an Excel export of shop orders for BaseExcelExporter. GetRows runs the order list query
 * through MediatR and flattens each result into a ShopOrderRow. GetFileName builds the workbook
 * name from the publisher's configured name and the earliest and latest order creation times.
 * Those times come only from orders the injected DbContext already tracks.
 */
using System.Collections.Immutable;
using Core.Extensions;
using Core.ExcelProcessing;
using Core.ExcelProcessing.Writing;
using MediatR;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ShopManagement.ShopOrders.Management.GetList;
using PublisherBackend.Storage;
using Query = PublisherBackend.ShopManagement.ShopOrders.Management.GetList.Query;

namespace PublisherBackend.ShopManagement.ExcelExporter;

public class ShopOrderExcelExporter : BaseExcelExporter<Query, ShopOrderRow>, IShopOrderExcelExporter
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IConfigHubClient _configHub;
    private readonly IMediator _mediator;

    public ShopOrderExcelExporter(
        PublisherBackendDbContext dbContext,
        IConfigHubClient configHub,
        IMediator mediator)
    {
        _dbContext = dbContext;
        _configHub = configHub;
        _mediator = mediator;
    }

    /// <summary>
    /// Keeps only the Id of the nested ShopProduct, ignores the argument parameter, and returns the
    /// rows as an immutable list.
    /// </summary>
    protected override async Task<IReadOnlyCollection<ShopOrderRow>> GetRows(
        Query request, object? argument = default, CancellationToken ct = default)
    {
        var allShopOrders = await _mediator.Send(request, ct);
        return allShopOrders.Select(x => new ShopOrderRow
        {
            Id = x.Id,
            CustomerId = x.CustomerId,
            ShopProductId = x.ShopProduct.Id,
            Price = x.Price,
            Currency = x.Currency,
            CreatedAt = x.CreatedAt,
            UpdatedAt = x.UpdatedAt,
            CheckedAt = x.CheckedAt,
            CommittedAt = x.CommittedAt,
            ExecutedAt = x.ExecutedAt
        }).ToImmutableList();
    }

    protected override async Task<string> GetFileName(object? argument = default)
    {
        // The argument must be a boxed publisher Guid. Null fails this check, and any other type
        // fails the cast on the next line.
        Check.NotNull(argument, nameof(argument));
        var publisherId = (Guid)argument!;
        // Local reads only entities this context already tracks, and runs no database query. If
        // none are tracked, both dates are null and their parts of the file name come out empty.
        var startDate = _dbContext.ShopOrders.Local.MinBy(x => x.CreatedAt)?.CreatedAt.ToMoscowTimeZone();
        var endDate = _dbContext.ShopOrders.Local.MaxBy(x => x.CreatedAt)?.CreatedAt.ToMoscowTimeZone();
        var publisherName = await _configHub.GetString("publisherName", publisherId);

        // For example, the result reads "<publisher name> - Заказы - <earliest> - <latest>.xlsx",
        // with both times in the default 24-hour format.
        return $"{publisherName} - Заказы - {startDate?.ToString(Defaults.Default24HourDateTimeFormat)} - {endDate?.ToString(Defaults.Default24HourDateTimeFormat)}.xlsx";
    }
}
