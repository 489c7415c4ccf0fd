/*
 * Availability outcomes for a shop product, numbered from 1 with no zero.
 */
namespace PublisherBackend.ShopManagement;

public enum ProductAvailabilityStatus
{
    InsufficientFunds = 1,
    AvailableToOrder = 2,
    NotInStock = 3,
    CustomerPurchaseLimit = 4
}
