/*
 * The same sort fields for the paged order query, in its own namespace.
 */
namespace PublisherBackend.ShopManagement.ShopOrders.Management.GetPage;

public enum SortType
{
    Unknown = 0,
    CustomerId = 1,
    ExecutedAt = 2,
    CheckedAt = 3,
    CreatedAt = 4,
    UpdatedAt = 5
}
