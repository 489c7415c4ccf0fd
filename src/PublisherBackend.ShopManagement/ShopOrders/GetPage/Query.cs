/*
 * Request for one page of a publisher's shop orders, optionally filtered by customer and status,
 * with a sort direction.
 */
using Core.Contracts;
using MediatR;

namespace PublisherBackend.ShopManagement.ShopOrders.GetPage;

public class Query : IPageableRequest, IRequest<PageableReadOnlyCollection<ResultElement>>
{
    public Guid PublisherId { get; set; }
    public string? CustomerId { get; set; }
    public ShopOrderStatusType? ShopOrderStatus { get; set; }
    public SortDirectionType? SortDirection { get; set; }
    public uint? Page { get; set; }
    public uint? PageSize { get; set; }

    /// <summary>
    /// Explicit implementations: these paging bounds are reachable only through IPageableRequest.
    /// </summary>
    uint IPageableRequest.MinPageCount => 10;
    uint IPageableRequest.MaxPageCount => 100;
    uint IPageableRequest.DefaultPageCount => 30;
}
