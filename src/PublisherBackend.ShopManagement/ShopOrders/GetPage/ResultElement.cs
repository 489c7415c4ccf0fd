/*
 * One shop order row in a page, carrying its derived status and its product.
 */
namespace PublisherBackend.ShopManagement.ShopOrders.GetPage;

public sealed record ResultElement(
    Guid Id,
    long Price,
    string Currency,
    DateTime CreatedAt,
    ShopOrderStatusType ShopOrderStatus,
    ShopProductPageItem ShopProduct);
