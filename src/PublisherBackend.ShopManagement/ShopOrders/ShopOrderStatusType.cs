/*
 * Lifecycle states of a shop order, with zero reserved for unknown.
 */
namespace PublisherBackend.ShopManagement.ShopOrders;

public enum ShopOrderStatusType
{
    Unknown = 0,
    New = 1,
    FieldFormCompleted = 2,
    Disapproved = 3,
    Approved = 4,
    Paid = 5,
    Rejected = 6
}
