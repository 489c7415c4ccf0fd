/*
 * Builds a reduced view of a stored shop product for page listings. Identity, name, price,
 * currency, description and type fields are copied from the storage entity, while image maps,
 * properties and availability come from the caller. Price is nullable here, but the constructor
 * always fills it from the entity.
 */
using System;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models.Shop;
using System.Collections.Generic;

namespace PublisherBackend.ShopManagement;

public class ShopProductPageItem
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public long? Price { get; set; }
    public string Currency { get; set; }
    public string Description { get; set; }
    public ProductType ProductType { get; set; }
    public FieldFormFillingType FieldFormFillingType { get; set; }
    public Dictionary<string, ShopProductImage> Images { get; set; }
    public Dictionary<string, Dictionary<string, ShopProductImage>> ImagesForLocalization { get; set; }
    public ProductAvailabilityStatus? ProductAvailabilityStatus { get; set; }
    public JObject Properties { get; set; }
    /// <summary>
    /// Properties and availability status default to null when omitted. The image dictionaries are
    /// kept by reference rather than copied, so the item shares them with the caller.
    /// </summary>
    public ShopProductPageItem(PublisherBackend.Storage.Models.Shop.ShopProduct db, Dictionary<string, ShopProductImage> images, Dictionary<string, Dictionary<string, ShopProductImage>> imagesForLocalization, JObject properties = null, ProductAvailabilityStatus? productAvailabilityStatus = null )
    {
        this.Id = db.Id;
        this.Name = db.Name;
        this.Price = db.Price;
        this.Currency = db.Currency;
        this.Description = db.Description;
        this.ProductType = db.ProductType;
        this.FieldFormFillingType = db.FieldFormFillingType;
        this.Images = images;
        this.ImagesForLocalization = imagesForLocalization;
        this.Properties = properties;
        this.ProductAvailabilityStatus = productAvailabilityStatus;
    }
}
