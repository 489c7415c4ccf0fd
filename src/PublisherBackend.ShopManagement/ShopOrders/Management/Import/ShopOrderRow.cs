/*
 * Holds one Excel row read by the shop order import, with each property bound to a column by its
 * header text.
 */
using Core.ExcelProcessing;
using Core.ExcelProcessing.Reading;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.Import;

public class ShopOrderRow
{
    [ColumnName("Код товара")]
    [DefaultTrimming]
    public string ShopProductCode { get; set; }

    [ColumnName("Идентификатор пользователя (customer_id)")]
    [DefaultTrimming]
    public string CustomerId { get; set; }

    /// <summary>
    /// The import handler treats this enum's default value as no status given.
    /// </summary>
    [ColumnName("Статус заказа (не заполняется/Approved/Disapproved)")]
    [DefaultTrimming]
    public ShopOrderCheckStatus CheckStatus { get; set; }

    /// <summary>
    /// Holds the cell as text. The handler parses it with bool.TryParse, so values such as true or
    /// False pass, and anything else marks the row invalid.
    /// </summary>
    [ColumnName("Нужно ли автоматически провести начисление и списание стоимости приза по счету покупателя (true/false)")]
    [DefaultTrimming]
    public string IsAutoCreatableCustomerAccrual { get; set; }
}
