using Core.Contracts;
using MediatR;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopProduct.GetPage;

public class Query : IPageableRequest, IRequest<PageableReadOnlyCollection<ShopProductPageItem>>
{
    uint IPageableRequest.MinPageCount => 10;
    uint IPageableRequest.MaxPageCount => 100;
    uint IPageableRequest.DefaultPageCount => 30;
}
