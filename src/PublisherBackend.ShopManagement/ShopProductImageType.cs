/*
 * Shapes of a shop product image; zero stands for unknown.
 */
namespace PublisherBackend.ShopManagement;

public enum ShopProductImageType
{
    Unknown = 0,
    Square = 1,
    Wide = 2
}
