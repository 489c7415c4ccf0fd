/*
 * Soft-deletes a shop product. It loads the single row that passes NotDeleted and matches both the
 * product id and the publisher id, throws NotFoundException when there is none, then writes one
 * UTC time into both UpdatedAt and DeletedAt and saves.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Delete;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;


    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }


    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var dbProduct = await _dbContext.ShopProducts.NotDeleted()
            .SingleOrDefaultAsync(x => x.Id == request.Id && x.PublisherId == request.PublisherId, cancellationToken);

        // A product that belongs to another publisher, or that was already deleted, also ends
        // here, so deleting twice fails.
        if (dbProduct == null)
            throw new NotFoundException();

        // One timestamp feeds both fields, so they always hold equal values.
        var deleteDate = DateTime.UtcNow;

        dbProduct.UpdatedAt = deleteDate;
        dbProduct.DeletedAt = deleteDate;

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
