/*
 * Soft-deletes the shop orders that one customer holds with one publisher by stamping DeletedAt
 * and UpdatedAt instead of removing rows. All matching orders are loaded, marked in memory and
 * written in one SaveChangesAsync.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.ShopManagement.Contracts.ShopOrders.PerfectFit.DeleteWhenCustomerFailRegistration;
using PublisherBackend.Storage;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.ShopManagement.ShopOrders.PerfectFit.DeleteWhenCustomerFailRegistration;

public class CommandHandler(PublisherBackendDbContext dbContext) : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext = dbContext;

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var orders = await _dbContext.ShopOrders
            .NotDeleted()
            .Where(x => x.CustomerId == request.CustomerId && x.PublisherId == request.PublisherId)
            .ToListAsync();
        
        // One timestamp is taken for the whole batch, so every order gets the same DeletedAt and
        // UpdatedAt value.
        var utcNow = DateTime.UtcNow;
        foreach (var order in orders)
        {
            order.DeletedAt = utcNow;
            order.UpdatedAt = utcNow;
        }
        
        // This runs even when no order matched; with no tracked changes, EF Core writes nothing.
        await _dbContext.SaveChangesAsync();
    }
}
