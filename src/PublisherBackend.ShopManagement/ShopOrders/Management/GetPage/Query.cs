/*
 * Carries the filters, sort choice and paging input for fetching one page of a publisher's shop
 * orders as a MediatR request that returns a pageable read-only collection of ShopOrder. Every
 * filter except PublisherId is optional.
 */
using Core.Contracts;
using MediatR;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.GetPage;

public class Query : IPageableRequest, IRequest<PageableReadOnlyCollection<ShopOrder>>
{
    public Guid PublisherId { get; set; }
    public Guid? ShopProductId { get; set; }
    public string? CustomerId { get; set; }
    public DateTime? CreatedAtFrom { get; set; }
    public DateTime? CreatedAtTo { get; set; }
    public string? Currency { get; set; }
    public ShopOrderStatusType? ShopOrderStatus { get; set; }
    public SortType SortBy { get; set; }
    public SortDirectionType? SortDirection { get; set; }
    public uint? Page { get; set; }
    public uint? PageSize { get; set; }

    /// <summary>
    /// These are explicit interface members, so the limits 10, 100 and 30 are reachable only after
    /// casting the query to IPageableRequest.
    /// </summary>
    uint IPageableRequest.MinPageCount => 10;
    uint IPageableRequest.MaxPageCount => 100;
    uint IPageableRequest.DefaultPageCount => 30;
}
