/*
 * Persisted shop product of one publisher. It has a Code and Name, a Price in a Currency, an
 * optional StartedAt–FinishedAt window, and optional stock and per-customer limits. Flags cover
 * activity, delivery, auto-approval and admin-only ordering, and JSON text holds images and type
 * properties. It is soft-deletable through DeletedAt and reaches its orders through ShopOrders.
 */
using Core.Storage.CommonInterfaces;

namespace PublisherBackend.Storage.Models.Shop;

public class ShopProduct : ISoftDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public int SortOrder { get; set; }
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public long Price { get; set; }
    public string Currency { get; set; } = null!;
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public string? Description { get; set; }
    public string? Hint { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeliverable { get; set; }
    /// <summary>
    /// Both limits are nullable ints, so null is distinct from zero; nothing in this type enforces
    /// them.
    /// </summary>
    public int? StockLimit { get; set; }
    public int? OrdersPerCustomerLimit { get; set; }
    /// <summary>JSON of the images by type.</summary>
    public string? Images { get; set; }
    /// <summary>JSON of the images by locale.</summary>
    public string? ImagesForLocalization { get; set; }
    public bool AllowAutoApproveOrder { get; set; }
    public ProductType ProductType { get; set; }
    public bool OrderAvailableOnlyByAdmin { get; set; }
    public FieldFormFillingType FieldFormFillingType { get; set; }
    /// <summary>JSON of the properties of the product type.</summary>
    public string? Properties { get; set; }
    /// <summary>
    /// Nullable navigation collection of the product's orders, matching ShopOrder.ShopProduct on
    /// the other side.
    /// </summary>
    public List<ShopOrder>? ShopOrders { get; set; }
}
