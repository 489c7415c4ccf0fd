/*
 * Requests one page of a publisher's shop products as a MediatR query. A non-empty CustomerId
 * makes the handler compute availability for that customer.
 */
using Core.Contracts;
using MediatR;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopProduct.GetPage;

public class Query : IPageableRequest, IRequest<PageableReadOnlyCollection<ShopProductPageItem>>
{
    public Guid PublisherId { get; set; }
    public string? CustomerId { get; set; }
    public uint? Page { get; set; }
    public uint? PageSize { get; set; }

    uint IPageableRequest.MinPageCount => 10;
    uint IPageableRequest.MaxPageCount => 100;
    uint IPageableRequest.DefaultPageCount => 30;
}
