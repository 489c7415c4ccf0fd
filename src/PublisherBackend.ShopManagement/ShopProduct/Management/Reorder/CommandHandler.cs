/*
 * Moves a set of a publisher's shop products so they sit directly after or directly before an
 * anchor product, then renumbers all of that publisher's non-deleted products. The command is
 * validated before anything else. The read, reorder and save all run inside the scope returned by
 * IShopLocker, which is disposed only after the save completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using FluentValidation.Results;
using MediatR;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;
using PublisherBackend.ShopManagement.Locking;
using Microsoft.EntityFrameworkCore;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Reorder
{
    public class CommandHandler : AsyncRequestHandler<Command>
    {
        private readonly PublisherBackendDbContext _dbContext;
        private readonly IShopLocker _shopLocker;

        public CommandHandler(PublisherBackendDbContext dbContext, IShopLocker shopLocker)
        {
            _dbContext = dbContext;
            _shopLocker = shopLocker;
        }

        protected override async Task Handle(Command request, CancellationToken cancellationToken)
        {
            await new Validator(_dbContext).ValidateAndThrowAsync(request, cancellationToken);

            using (await _shopLocker.TryLockProductsForReorder())
            {
                var products = await _dbContext.ShopProducts
                    .NotDeleted()
                    .Where(x => x.PublisherId == request.PublisherId)
                    .ToListAsync(cancellationToken);

                var reordered = new List<PublisherBackend.Storage.Models.Shop.ShopProduct>();

                // The validator ensures exactly one of AfterId and BeforeId is set, so exactly one
                // of these two branches runs.
                if (request.AfterId != null)
                {
                    // Walks the products not being moved in their current order and inserts the
                    // moved ones, kept in their own old order, right after the anchor. For
                    // example, with order A,B,C,D, Ids {A} and AfterId C, the result is B,C,A,D.
                    foreach (var x in products.OrderBy(x => x.SortOrder).Where(x => !request.Ids.Contains(x.Id)))
                    {
                        reordered.Add(x);

                        if (x.Id == request.AfterId)
                            reordered.AddRange(products.Where(x => request.Ids.Contains(x.Id)).OrderBy(x => x.SortOrder));
                    }
                }
                else if (request.BeforeId != null)
                {
                    // This walk is the same, but the moved products go just before the anchor. For
                    // example, with A,B,C,D, Ids {D} and BeforeId B, the result is A,D,B,C.
                    foreach (var x in products.OrderBy(x => x.SortOrder).Where(x => !request.Ids.Contains(x.Id)))
                    {
                        if (x.Id == request.BeforeId)
                            reordered.AddRange(products.Where(x => request.Ids.Contains(x.Id)).OrderBy(x => x.SortOrder));

                        reordered.Add(x);
                    }
                }

                // Sort orders are rewritten densely from 0 in list order. Every product in the
                // list gets a new UTC UpdatedAt, even if its position did not change.
                for (var i = 0; i < reordered.Count; i++)
                {
                    var product = reordered[i];
                    product.SortOrder = i;
                    product.UpdatedAt = DateTime.UtcNow;
                    _dbContext.ShopProducts.Update(product);
                }

                // One save commits all the new sort orders together while the lock is still held.
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
        }
    }
}
