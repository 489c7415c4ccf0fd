/*
 * Request to set one shop order's check status, scoped to a publisher, answered with the updated
 * order entity.
 */
using MediatR;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.Update.UpdateCheckStatus;

public sealed record Command(
    Guid ShopOrderId,
    Guid PublisherId,
    ShopOrderCheckStatus CheckStatus) : IRequest<PublisherBackend.Storage.Models.Shop.ShopOrder>;
