/*
 * Sets a shop product's IsActive flag while holding a per-product lock, then returns the product
 * as read back through the Get query. The product must belong to the request's publisher.
 * Otherwise NotFoundException is thrown, the same as for an unknown id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.ShopManagement.ShopProduct.Management.Get;
using PublisherBackend.ShopManagement.Locking;
using PublisherBackend.Storage.Models.Shop;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.ChangeIsActive;

public class CommandHandler(
    PublisherBackendDbContext dbContext,
    IShopLocker shopLocker,
    IMediator mediator) : IRequestHandler<Command, ShopProduct>
{
    private readonly PublisherBackendDbContext _dbContext = dbContext;
    private readonly IShopLocker _shopLocker = shopLocker;
    private readonly IMediator _mediator = mediator;

    public async Task<ShopProduct> Handle(Command request, CancellationToken cancellationToken)
    {
        // The lock handle is disposed only when the method returns, so the load, the change and
        // the save all happen while it is held.
        using var _ = await _shopLocker.TryLockProductById(request.ShopProductId);
        
        var dbProduct =
            await _dbContext.ShopProducts
                .NotDeleted()
                .FirstOrDefaultAsync(x => x.Id == request.ShopProductId && x.PublisherId == request.PublisherId, cancellationToken) ??
            throw new NotFoundException();

        dbProduct.IsActive = request.IsActive;
        // UpdatedAt is stamped even when IsActive already had the requested value.
        dbProduct.UpdatedAt = DateTime.UtcNow;

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The result comes from a fresh Query after the save, not from the tracked dbProduct.
        return await _mediator.Send(new Query(dbProduct.Id, dbProduct.PublisherId));
    }
}
