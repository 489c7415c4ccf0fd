/*
 * Request to set one of a publisher's shop products active or inactive; the reply is the product.
 */
using MediatR;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.ChangeIsActive;

public sealed record Command(
    Guid PublisherId,
    Guid ShopProductId,
    bool IsActive) : IRequest<ShopProduct>
{
}
