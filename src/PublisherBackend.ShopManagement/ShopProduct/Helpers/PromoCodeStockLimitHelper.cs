/*
 * Fills StockLimit on promo-code products with the count returned by the GetAvailableCount query
 * for each product's promo group. Each product's stored Properties are parsed for its
 * PromoGroupId. The distinct group ids go to the mediator in one Query together with the publisher
 * id, and each product then takes the Count of its group's result.
 */
using MediatR;
using Newtonsoft.Json;
using PublisherBackend.Storage.Models.Shop;
using Core.Extensions;
using PublisherBackend.PromoCode.Contracts.PromoCodes.GetAvailableCount;

namespace PublisherBackend.ShopManagement.ShopProduct.Helpers;

public static class PromoCodeStockLimitHelper
{
    public static async Task<List<PublisherBackend.Storage.Models.Shop.ShopProduct>> RetrieveAsync(
        List<PublisherBackend.Storage.Models.Shop.ShopProduct> dbShopProducts,
        IMediator mediator,
        Guid publisherId)
    {
        // An empty list skips the query and is returned unchanged.
        if (dbShopProducts.Empty())
        {
            return dbShopProducts;
        }
        
        // Every product's Properties must parse as PromoCodeProductProperties, so the list is
        // expected to hold only promo-code products.
        var productIdPromoGroupIdDictionary = dbShopProducts
            .Select(x => new KeyValuePair<Guid, Guid>(
                x.Id,
                JsonConvert.DeserializeObject<PromoCodeProductProperties>(x.Properties)!.PromoGroupId))
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        
        // Distinct sends each group once. For example, three products spread over two groups
        // produce a query with two ids.
        var result = await mediator.Send(new Query(publisherId, productIdPromoGroupIdDictionary
            .Select(x => x.Value)
            .Distinct()
            .ToList()));
        
        foreach (var product in dbShopProducts)
        {
            // The caller's own objects are changed. A group absent from the result leaves
            // StockLimit null.
            product.StockLimit = result
                .FirstOrDefault(x => x.PromoCodeGroupId == productIdPromoGroupIdDictionary.GetValueOrDefault(product.Id))
                ?.Count;
        }
        
        return dbShopProducts;
    }
}
