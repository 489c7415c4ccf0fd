/*
 * Flat read model for one shop product in a page result, built from a storage ShopProduct entity.
 * The constructor copies each listed property straight across by assignment, so the element holds
 * the entity's values as they were when it was built. Entity properties not assigned there, such
 * as PublisherId, are not exposed.
 */
using System;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.GetPage
{
    public class ResultElement
    {
        public Guid Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Position among the publisher's products; the reorder handler rewrites these as 0, 1, 2,
        /// ... in list order.
        /// </summary>
        public int SortOrder { get; set; }

        public string Code { get; set; }
        public string Name { get; set; }
        public long Price { get; set; }
        public string Currency { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? FinishedAt { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeliverable { get; set; }
        public int? StockLimit { get; set; }
        public int? OrdersPerCustomerLimit { get; set; }
        public ProductType ProductType { get; set; }

        /// <summary>
        /// Expects a non-null entity, since every property is read from it.
        /// </summary>
        public ResultElement(PublisherBackend.Storage.Models.Shop.ShopProduct db)
        {
            Id = db.Id;
            CreatedAt = db.CreatedAt;
            UpdatedAt = db.UpdatedAt;
            SortOrder = db.SortOrder;
            Code = db.Code;
            Name = db.Name;
            Price = db.Price;
            Currency = db.Currency;
            StartedAt = db.StartedAt;
            FinishedAt = db.FinishedAt;
            Description = db.Description;
            IsActive = db.IsActive;
            IsDeliverable = db.IsDeliverable;
            StockLimit = db.StockLimit;
            OrdersPerCustomerLimit = db.OrdersPerCustomerLimit;
            ProductType = db.ProductType;
        }
    }
}
