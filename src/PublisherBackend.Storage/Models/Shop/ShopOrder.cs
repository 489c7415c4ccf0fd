/*
 * Persisted order: one customer's purchase of one product within a publisher. Price and currency
 * are held on the order itself. Optional check and commitment statuses each carry their own
 * timestamp. Soft deletion goes through DeletedAt.
 */
using Core.Storage.CommonInterfaces;

namespace PublisherBackend.Storage.Models.Shop;

public class ShopOrder : ISoftDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public Guid ShopProductId { get; set; }
    public ShopProduct ShopProduct { get; set; } = null!;
    public string CustomerId { get; set; } = null!;
    public long Price { get; set; }
    public string Currency { get; set; } = null!;
    /// <summary>
    /// Nullable, so a missing status (null) is distinct from the enum's Undefined value of zero.
    /// </summary>
    public ShopOrderCheckStatus? CheckStatus { get; set; }
    public DateTime? CheckedAt { get; set; }
    public ShopOrderCommitmentStatus? CommitmentStatus { get; set; }
    public DateTime? CommittedAt { get; set; }
    public DateTime? ExecutedAt { get; set; }
    public string? Comment { get; set; }
    public string? FieldForm { get; set; }
    /// <summary>
    /// Free text, nullable, with no shape fixed by this type.
    /// </summary>
    public string? Properties { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
