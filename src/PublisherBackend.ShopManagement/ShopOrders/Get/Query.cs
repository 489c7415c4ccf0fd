/*
 * MediatR request for one shop order's info, keyed by publisher and an optional customer id.
 */
using MediatR;

namespace PublisherBackend.ShopManagement.ShopOrders.Get;

public sealed record Query(Guid ShopOrderId, Guid PublisherId, string? CustomerId) : IRequest<ShopOrderInfo>;
