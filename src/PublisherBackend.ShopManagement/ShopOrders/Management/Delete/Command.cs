/*
 * MediatR request with no response that carries a shop order id and a publisher id.
 */
using MediatR;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.Delete;

public sealed record Command(Guid ShopOrderId, Guid PublisherId) : IRequest;
