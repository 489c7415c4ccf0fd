/*
 * Builds the read model for one shop product owned by the requesting publisher, looked up without
 * change tracking and rejected with NotFoundException when missing. The stored Properties JSON is
 * then reshaped by product type. Promo code products ask the mediator for the group's available
 * count, which also becomes the stock limit. Permission products ask the mediator for campaign
 * names by code. Other types pass through unchanged. Image JSON columns are turned into
 * dictionaries, and the result is wrapped in a ShopProduct with the properties parsed as a
 * JObject.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using PublisherBackend.CampaignManagement.Contracts.Campaigns.GetInfos;
using PublisherBackend.PromoCode.Contracts.PromoCodes.GetAvailableCount;
using PublisherBackend.ShopManagement.ShopProduct.ProductTypePropertiesModels;
using PublisherBackend.Storage;
using Core.Exceptions;
using Core.Serialization;
using Core.Storage.EntityFrameworkCore;
using StorageModels = PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Get;

public class QueryHandler : IRequestHandler<Query, ShopProduct>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly IJsonObjectConverter<Dictionary<string, ShopProductImage>> _imagesDictionaryConverter;
    private readonly IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>>> _imagesForLocalizationDictionaryConverter;


    public QueryHandler(PublisherBackendDbContext dbContext, IMediator mediator, IJsonObjectConverter<Dictionary<string, ShopProductImage>> imagesDictionaryConverter, IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>>> imagesForLocalizationDictionaryConverter)
    {
        _dbContext = dbContext;
        _mediator = mediator;
        _imagesDictionaryConverter = imagesDictionaryConverter;
        _imagesForLocalizationDictionaryConverter = imagesForLocalizationDictionaryConverter;
    }


    public async Task<ShopProduct> Handle(Query request, CancellationToken cancellationToken)
    {
        // AsNoTracking means the StockLimit assignment below never reaches the database; it only
        // shapes the returned object.
        var dbProduct = await _dbContext.ShopProducts.NotDeleted().AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.Id && x.PublisherId == request.PublisherId, cancellationToken) ?? throw new NotFoundException();

        string? json;

        // Only the rebuilt promo code and permission properties use these camelCase settings;
        // passed-through JSON keeps its stored casing.
        var serializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            }
        };
        if (dbProduct.ProductType == StorageModels.ProductType.PromoCode)
        {
            var dbProperties = JsonConvert.DeserializeObject<StorageModels.PromoCodeProductProperties>(dbProduct.Properties);

            // Only one promo group id is sent, so at most the first returned entry is relevant.
            var getAvailableCountQuery = new PublisherBackend.PromoCode.Contracts.PromoCodes.GetAvailableCount.Query(request.PublisherId, new List<Guid>{ dbProperties.PromoGroupId});

            var availableCounts = await _mediator.Send(getAvailableCountQuery);
            // A null list or an empty list both leave availableCount null.
            var availableCount = availableCounts?.FirstOrDefault();

            // The live promo code count overrides any stored limit; with no count returned, the
            // stock limit becomes 0.
            dbProduct.StockLimit = availableCount?.Count ?? 0;

            // The group name comes from the count service and is null when no count entry came
            // back.
            var promoGroup = new PromoGroupInfo(dbProperties.PromoGroupId, availableCount?.Name);

            var properties = new PromoCodeTypeProperties(promoGroup, dbProperties.Info);
            
            json = JsonConvert.SerializeObject(properties, serializerSettings);
        }
        else if (dbProduct.ProductType == StorageModels.ProductType.Permission)
        {
            var dbProperties = JsonConvert.DeserializeObject<StorageModels.PermissionProductProperties>(dbProduct.Properties)
                .UnlockCampaigns;
            
            // One batch call resolves the names for every unlock campaign code at once.
            var campaigns = await _mediator.Send(new PublisherBackend.CampaignManagement.Contracts.Campaigns.GetInfos.Query(request.PublisherId, dbProperties.Select(x => x.Code).ToList()));

            // Each stored campaign keeps its code and mechanics; a code absent from the lookup
            // result gets a null name.
            var properties = new PermissionTypeProperties(
                dbProperties
                    .Select(x => new CampaignInfo(
                        x.Code,
                        campaigns.FirstOrDefault(c => c.Code == x.Code)?.Name,
                        x.Mechanics
                    ))
                    .ToList()
            );

            json = JsonConvert.SerializeObject(properties, serializerSettings);
        }
        else
        {
            // Other product types expose their stored JSON as is.
            json = dbProduct.Properties;
        }

        // Null or empty image columns become empty dictionaries, and null or empty properties JSON
        // becomes null instead of an empty object.
        return new ShopProduct
        (
            dbProduct,
            !string.IsNullOrEmpty(dbProduct.Images)
                ? _imagesDictionaryConverter.Deserialize(dbProduct.Images)
                : new Dictionary<string, ShopProductImage>(),
            !string.IsNullOrEmpty(dbProduct.ImagesForLocalization)
                ? _imagesForLocalizationDictionaryConverter.Deserialize(dbProduct.ImagesForLocalization)
                : new Dictionary<string, Dictionary<string, ShopProductImage>>(),
            string.IsNullOrEmpty(json) ? null : JObject.Parse(json)
        );
    }
}
