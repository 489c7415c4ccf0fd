/*
 * Imports shop orders from the first worksheet of an Excel stream. ParseExcel checks every row,
 * looking up the customer through MediatR and the product code through the DbContext. It records
 * errors per row number in an ExcelImportResult and builds a create command for each row whose
 * product exists. Handle sends those commands only when no row failed validation. It sends them
 * one by one, counting successes and recording an error for each failure, so one failed row does
 * not stop the rest.
 */
using Core.ExcelProcessing;
using Core.ExcelProcessing.Reading;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using OfficeOpenXml;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.ShopManagement.ShopOrders.Create;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.Import;

/// <summary>
/// Обработчик команды <see cref="Command" />.
/// </summary>
public class CommandHandler : IRequestHandler<Command, ExcelImportResult>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly ILogger<CommandHandler> _logger;
    public CommandHandler(
        PublisherBackendDbContext dbContext,
        IMediator mediator,
        ILogger<CommandHandler> logger)
    {
        _dbContext = dbContext;
        _mediator = mediator;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ExcelImportResult> Handle(Command request, CancellationToken cancellationToken)
    {
        var (importResult, shopOrders) = await ParseExcel(request, cancellationToken);

        // Any validation error stops the import before anything is created. A sheet with no usable
        // rows also returns here with only its counts.
        if (importResult.Errors.Any() || !shopOrders.Any())
            return importResult;

        foreach (var o in shopOrders)
        {
            try
            {
                await _mediator.Send(o.Command, default);

                importResult.AffectedCount++;
            }
            catch (Exception e)
            {
                _logger.LogError("Can't create shop order with request {CreateShopOrderRequest}. {Error}", JsonConvert.SerializeObject(o), e);
                // A send failure is stored under the "@" key rather than under a column name.
                importResult.Errors.Add(o.RowNumber, new Dictionary<string, string[]>()
                {
                    { "@", new[]{ "invalid" } }
                });
            }
        }
        return importResult;
    }

    private async Task<(ExcelImportResult, List<(Create.Command Command, uint RowNumber)>)> ParseExcel(Command request, CancellationToken cancellationToken)
    {
        using var package = new ExcelPackage(request.Stream);

        var ws = package.Workbook.Worksheets.FirstOrDefault();
        var result = new ExcelImportResult();
        // When there is no worksheet, the result has TotalCount zero and no errors, and Handle
        // returns it unchanged.
        if (ws is null) return (result, Enumerable.Empty<(Create.Command Command, uint RowNumber)>().ToList());

        var shopOrders = new List<(Create.Command Command, uint RowNumber)>();
        uint resultTotalCount = 0;

        // A MaxDegreeOfParallelism of 1 runs the rows one at a time. As a result, the shared
        // DbContext, the result and the shopOrders list are never touched concurrently.
        await Parallel.ForEachAsync(ws.EnumerateRows<ShopOrderRow>(), new ParallelOptions { MaxDegreeOfParallelism = 1 },
            async (x, ct) =>
            {
                var (rowNumber, row) = x;

                // Only this check uses Add; the later checks use TryAdd. A row therefore keeps
                // only its first error. For example, a row with an unknown customer and an unknown
                // product code reports just CustomerId.
                if (!await _mediator.Send(new CheckCustomersExist.Query([row.CustomerId], request.PublisherId), cancellationToken))
                    result.Errors.Add(rowNumber, new Dictionary<string, string[]>()
                    {
                        { "CustomerId", new[]{ "invalid" } }
                    });

                var shopProduct = await _dbContext.ShopProducts
                    .FirstOrDefaultAsync(p => p.Code == row.ShopProductCode && p.PublisherId == request.PublisherId);
                if (shopProduct is null)
                    result.Errors.TryAdd(rowNumber, new Dictionary<string, string[]>()
                    {
                        { "ShopProductCode", new[]{ "invalid" } }
                    });

                if (!bool.TryParse(row.IsAutoCreatableCustomerAccrual, out var isAutoCreatableCustomerAccrual))
                    result.Errors.TryAdd(rowNumber, new Dictionary<string, string[]>()
                    {
                        { "IsAutoCreatableCustomerAccrual", new[]{ "invalid" } }
                    });

                // Every row counts toward TotalCount, including rows that have errors.
                Interlocked.Increment(ref resultTotalCount);

                // A row with a missing product gets no command. A row whose boolean failed to
                // parse still gets one, with the flag false.
                if (shopProduct is null)
                    return;

                var commandModel = new Create.Command(request.PublisherId, row.CustomerId,
                    shopProduct.Id, null);
                // The enum's default CheckStatus value is passed on as null.
                commandModel.SetCreationOptions(
                    row.CheckStatus == default ? null : row.CheckStatus,
                    isAutoCreatableCustomerAccrual,
                    true);
                shopOrders.Add((commandModel, rowNumber));
            });

        result.TotalCount = resultTotalCount;

        return (result, shopOrders);
    }
}
