/*
 * EF Core context whose options come through the primary constructor; each set property calls
 * Set<T>() when read rather than storing a field.
 */
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.Storage;

public class PublisherBackendDbContext(DbContextOptions<PublisherBackendDbContext> options) : DbContext(options)
{
    public DbSet<ShopProduct> ShopProducts => Set<ShopProduct>();
    public DbSet<ShopOrder> ShopOrders => Set<ShopOrder>();
    public DbSet<Campaign> Campaigns => Set<Campaign>();
}
