/*
 * MediatR request with no response, naming a publisher, a customer and a list of shop product
 * codes.
 */
using MediatR;

namespace PublisherBackend.ShopManagement.Contracts.ShopOrders.PerfectFit.CreateCustomerFreeShopProducts;

public sealed record Command(Guid PublisherId, string CustomerId, List<string> ShopProductsCodes) : IRequest;
