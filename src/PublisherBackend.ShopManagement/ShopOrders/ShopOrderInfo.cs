/*
 * Immutable view of a shop order: price, currency, status, product, and optional JSON form and
 * property payloads.
 */
using Newtonsoft.Json.Linq;

namespace PublisherBackend.ShopManagement.ShopOrders;

public sealed record ShopOrderInfo(
    Guid Id,
    long Price,
    string Currency,
    DateTime CreatedAt,
    ShopOrderStatusType ShopOrderStatus,
    ShopProductPageItem ShopProduct,
    JObject? FieldForm = null,
    JObject? Properties = null);
