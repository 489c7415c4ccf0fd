/*
 * Request to import an Excel stream for one publisher, returning an import result.
 */
using Core.ExcelProcessing;
using MediatR;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.Import;

public sealed record Command(
    Guid PublisherId,
    Stream Stream) : IRequest<ExcelImportResult>;
