/*
 * Filter and sort parameters for listing one publisher's shop orders as an immutable list. Each
 * optional value that is null, or blank for a string, leaves its filter off.
 */
using System.Collections.Immutable;
using Core.Contracts;
using MediatR;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.GetList;

public sealed class Query : IRequest<ImmutableList<ShopOrder>>
{
    public Guid PublisherId { get; set; }
    public Guid? ShopProductId { get; set; }
    public string? CustomerId { get; set; }
    public DateTime? CreatedAtFrom { get; set; }
    public DateTime? CreatedAtTo { get; set; }
    public string? Currency { get; set; }
    public ShopOrderStatusType? ShopOrderStatus { get; set; }
    /// <summary>
    /// SortBy values outside the handled cases fall back to CreatedAt. A null SortDirection means
    /// descending.
    /// </summary>
    public SortType SortBy { get; set; }
    public SortDirectionType? SortDirection { get; set; }
}
