/*
 * Builds a read model of a shop order from a storage entity and a fraud-report list supplied by
 * the caller. The constructor copies the scalar columns and parses the Properties and FieldForm
 * JSON text into JObjects through LowerCasePropertyNameJsonReader. It also copies a short product
 * summary and gets the display status from ShopOrderPageItemStatusRetriever. The result does not
 * keep the entity, so later changes to the entity are not reflected.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.Extensions.JsonReader;
using PublisherBackend.FraudReportManagement.Contracts.Get;
using PublisherBackend.ShopManagement.ShopOrders.Helpers;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Management;

public sealed record ShopOrder
{
    public Guid Id { get; set; }

    public string CustomerId { get; set; }

    public long Price { get; set; }

    public string Currency { get; set; }

    public ShopOrderCheckStatus? CheckStatus { get; set; }

    public DateTime? CommittedAt { get; set; }

    public ShopOrderCommitmentStatus? CommitmentStatus { get; set; }

    public DateTime? ExecutedAt { get; set; }

    public string Comment { get; set; }

    public DateTime? CheckedAt { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public JObject Properties { get; set; }

    public JObject FieldForm { get; set; }

    public ShopProductInfo ShopProduct { get; set; }

    public ShopOrderStatusType ShopOrderStatus { get; set; }
    
    public List<ResultElement> FraudReports { get; set; }

    public ShopOrder(Storage.Models.Shop.ShopOrder db, List<ResultElement> customerFraudReports)
    {
        Id = db.Id;
        CustomerId = db.CustomerId;
        Price = db.Price;
        Currency = db.Currency;
        CheckStatus = db.CheckStatus;
        CommittedAt = db.CommittedAt;
        CommitmentStatus = db.CommitmentStatus;
        ExecutedAt = db.ExecutedAt;
        Comment = db.Comment;
        CheckedAt = db.CheckedAt;
        CreatedAt = db.CreatedAt;
        UpdatedAt = db.UpdatedAt;
        // Null or empty text gives null rather than an empty JObject, so readers of Properties and
        // FieldForm must null-check. Malformed JSON makes JObject.Load throw and fails the whole
        // construction.
        Properties = !string.IsNullOrEmpty(db.Properties)
            ? JObject.Load(new LowerCasePropertyNameJsonReader(new StringReader(db.Properties)))
            : null;
        FieldForm = !string.IsNullOrEmpty(db.FieldForm)
            ? JObject.Load(new LowerCasePropertyNameJsonReader(new StringReader(db.FieldForm)))
            : null;
        // The ShopProduct navigation on the entity must be loaded, or this dereference throws a
        // NullReferenceException.
        ShopProduct = new ShopProductInfo
        {
            Id = db.ShopProduct.Id,
            Name = db.ShopProduct.Name,
            ProductType = db.ShopProduct.ProductType,
        };
        // The status is derived from the whole entity each time rather than read from a single
        // stored column.
        ShopOrderStatus = ShopOrderPageItemStatusRetriever.Retrieve(db);
        // The caller's list is stored by reference, so later changes to it are visible here.
        FraudReports = customerFraudReports;
    }
}

public class ShopProductInfo
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public ProductType ProductType { get; set; }
}
