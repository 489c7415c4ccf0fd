/*
 * Defines the update request for one shop product, carrying the full set of editable values that
 * the handler copies onto the stored row. Images, ImagesForLocalization and Properties are
 * nullable, and the handler treats null as "keep the stored value".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.ShopManagement.ShopProduct.Validation;
using PublisherBackend.Storage.Models.Shop;
using MediatR;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Update;

/// <summary>
/// Id and PublisherId together select the row to change. StockLimit is dropped when ProductType is
/// Exchange.
/// </summary>
public sealed record Command(
    Guid Id,
    Guid PublisherId,
    [Required] string Name,
    [Required, GreaterThanZero] long Price,
    [Required] string Currency,
    DateTime? StartedAt,
    DateTime? FinishedAt,
    [Required] string Description,
    [Required] string Hint,
    string? ExternalId,
    [Required] bool IsActive,
    [Required] bool IsDeliverable,
    int? StockLimit,
    [Required] int? OrdersPerCustomerLimit,
    Dictionary<string, ShopProductImage>? Images,
    Dictionary<string, Dictionary<string, ShopProductImage>>? ImagesForLocalization,
    [Required] bool AllowAutoApproveOrder,
    ProductType ProductType,
    [Required] bool OrderAvailableOnlyByAdmin,
    [Required] FieldFormFillingType FieldFormFillingType,
    JObject? Properties

) : IRequest<PublisherBackend.ShopManagement.ShopProduct.ShopProduct>;
