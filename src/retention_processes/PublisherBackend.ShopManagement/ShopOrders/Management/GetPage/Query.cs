using Core.Contracts;
using Core.RequestParameters;
using MediatR;
using PublisherBackend.ShopManagement.Services.ShopOrderQueryProvider;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.GetPage;

public class Query : IPageableRequest, IRequest<PageableReadOnlyCollection<ShopOrder>>
{
    uint IPageableRequest.MinPageCount => 10;
    uint IPageableRequest.MaxPageCount => 100;
    uint IPageableRequest.DefaultPageCount => 30;
}
