using Core.Contracts;
using MediatR;

namespace PublisherBackend.ShopManagement.ShopOrders.GetPage;

public class Query : IPageableRequest, IRequest<PageableReadOnlyCollection<ResultElement>>
{
    uint IPageableRequest.MinPageCount => 10;
    uint IPageableRequest.MaxPageCount => 100;
    uint IPageableRequest.DefaultPageCount => 30;
}
