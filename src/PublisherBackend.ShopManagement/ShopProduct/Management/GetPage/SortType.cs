/*
 * Fields the shop product page can be sorted by, including sort order and stock limit; zero is
 * unknown.
 */
namespace PublisherBackend.ShopManagement.ShopProduct.Management.GetPage;

public enum SortType
{
    Unknown = 0,
    CreatedAt = 1,
    UpdatedAt = 2,
    SortOrder = 3,
    Code = 4,
    Name = 5,
    StartedAt = 6,
    FinishedAt = 7,
    IsDeliverable = 8,
    StockLimit = 9
}
