using Core.Contracts;
using MediatR;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.GetPage;

public class Query : IPageableRequest, IRequest<PageableReadOnlyCollection<ResultElement>>
{
    public uint MinPageCount => 10;
    public uint MaxPageCount => 100;
    public uint DefaultPageCount => 30;
}
