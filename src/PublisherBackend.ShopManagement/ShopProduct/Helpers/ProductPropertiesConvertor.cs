/*
 * Turns a request's free-form JSON properties into the string stored for a product. It picks a
 * typed shape by ProductType, binds the JSON to it, and re-serialises it with camelCase names, so
 * only the fields that shape keeps reach the database.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using PublisherBackend.Storage.Models.Shop;
using PublisherBackend.ShopManagement.ShopProduct.ProductTypePropertiesModels;

namespace PublisherBackend.ShopManagement.ShopProduct.Helpers;

public static class ProductPropertiesConvertor
{
    public static string ConvertToDbModel(JObject? requestProperties, ProductType type)
    {
        // Null input gives an empty string rather than JSON, so stored properties can be empty for
        // any product type.
        if (requestProperties == null)
            return string.Empty;

        string properties;
        // camelCase naming applies to every branch, so a property named Info is written as "info".
        var jsonSerializationSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            }
        };

        switch (type)
        {
            // These three types share one shape: only Info is copied from the request, and any
            // other fields in the JSON are dropped.
            case ProductType.Ordinary:
            case ProductType.Gift:
            case ProductType.PerfectFit:
                var infoProperties = requestProperties.ToObject<InfoProperties>()!;
                properties = JsonConvert.SerializeObject(
                    new ProductTypeProperties { Info = infoProperties.Info },
                    jsonSerializationSettings);
                break;
            // Each requested unlock campaign is copied as a Code and Mechanics pair into a new
            // list.
            case ProductType.Permission:
                properties = JsonConvert.SerializeObject(
                    new PermissionProductProperties(requestProperties
                        .ToObject<PermissionTypeProperties>()!
                        .UnlockCampaigns
                        .Select(x => new PermissionProductProperties.Campaign(x.Code, x.Mechanics))
                        .ToList()),
                    jsonSerializationSettings);
                break;
            // Only the promo group's Id and the Info value are stored; the rest of PromoGroup is
            // discarded.
            case ProductType.PromoCode:
                var promoCodeProperties = requestProperties.ToObject<PromoCodeTypeProperties>()!;
                properties = JsonConvert.SerializeObject(
                    new PromoCodeProductProperties(promoCodeProperties.PromoGroup.Id, promoCodeProperties.Info),
                    jsonSerializationSettings);
                break;
            // Exchange properties keep their own model and pass through it unchanged apart from
            // naming.
            case ProductType.Exchange:
                properties = JsonConvert.SerializeObject(
                    requestProperties.ToObject<ExchangeProductProperties>(),
                    jsonSerializationSettings);
                break;
            // Any ProductType value without a branch here throws.
            default:
                throw new ArgumentOutOfRangeException();
        }
        
        return properties;
    }
}
