/*
 * Defines one spreadsheet row per shop order. Each ColumnName attribute supplies the column
 * header, and FormattedDateTime marks the date columns. The check, commit and execution dates are
 * nullable for orders that have not reached those stages.
 */
using Core.ExcelProcessing;
using Core.ExcelProcessing.Writing;

namespace PublisherBackend.ShopManagement.ExcelExporter;

public class ShopOrderRow
{
    /// <summary>
    /// Id has no ColumnName attribute, unlike every other property here.
    /// </summary>
    public Guid Id { get; set; }
    
    [ColumnName("Покупатель")]
    public string CustomerId { get; set; } = null!;
        
    [ColumnName("ID товара в магазине")]
    public Guid ShopProductId { get; set; }

    [ColumnName("Цена")]
    public long Price { get; set; }
    
    [ColumnName("Валюта")]
    public string? Currency { get; set; }
    
    [ColumnName("Дата создания")]
    [FormattedDateTime]
    public DateTime CreatedAt { get; set; }
        
    [ColumnName("Дата обновления")]
    [FormattedDateTime]
    public DateTime UpdatedAt { get; set; }
        
    [ColumnName("Дата проверки")]
    [FormattedDateTime]
    public DateTime? CheckedAt { get; set; }
        
    [ColumnName("Дата отправки в ПС")]
    [FormattedDateTime]
    public DateTime? CommittedAt { get; set; }
        
    [ColumnName("Дата обработки в ПС")]
    [FormattedDateTime]
    public DateTime? ExecutedAt { get; set; }

}
