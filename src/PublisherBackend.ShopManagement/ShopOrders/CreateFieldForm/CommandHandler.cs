/*
 * Stores a submitted field form on an existing shop order and returns the order's refreshed info.
 * Handle loads the order with its product, matched on order, publisher and customer ids. It runs
 * Validator against that loaded order, writes the form as JSON text and saves. It then builds
 * ShopOrderInfo from the saved entity, deserializing the product's image columns and parsing the
 * stored JSON texts back into objects.
 */
using System.IO;
using Core.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.Extensions.JsonReader;
using Core.Serialization;
using PublisherBackend.ShopManagement.ShopOrders.Helpers;
using PublisherBackend.Storage;


namespace PublisherBackend.ShopManagement.ShopOrders.CreateFieldForm;

public class CommandHandler : IRequestHandler<Command, ShopOrderInfo>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IJsonObjectConverter<Dictionary<string, ShopProductImage>> _imagesDictionaryConverter;
    private readonly IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>>> _imagesForLocalizationDictionaryConverter;

    public CommandHandler(PublisherBackendDbContext dbContext, IJsonObjectConverter<Dictionary<string, ShopProductImage>> imagesDictionaryConverter, IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>>> imagesForLocalizationDictionaryConverter)
    {
        _dbContext = dbContext;
        _imagesDictionaryConverter = imagesDictionaryConverter;
        _imagesForLocalizationDictionaryConverter = imagesForLocalizationDictionaryConverter;
    }

    public async Task<ShopOrderInfo> Handle(Command request, CancellationToken cancellationToken)
    {
        // The query is tracked, with no AsNoTracking, so the FieldForm assignment below is picked
        // up by SaveChangesAsync; a mismatch on any of the three ids gives NotFoundException.
        var dbOrder = _dbContext.ShopOrders
            .Include(x => x.ShopProduct)
            .FirstOrDefault(x => x.Id == request.ShopOrderId && x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId) ?? throw new NotFoundException();

        // The rules read the loaded order, so validation must follow the lookup and precede the
        // write; a failure throws ValidationException and nothing is saved.
        new Validator(dbOrder).ValidateAndThrow(request);

        // JObject.ToString() produces the JSON text that is stored, and this same string is parsed
        // again for the response below.
        dbOrder.FieldForm = request.FieldForm.ToString();
        await _dbContext.SaveChangesAsync();

        // Status is computed from the just-updated entity; null or empty image columns become
        // empty dictionaries, and null or empty JSON texts become null instead of being parsed.
        return new ShopOrderInfo(
            dbOrder.Id,
            dbOrder.Price,
            dbOrder.Currency,
            dbOrder.CreatedAt,
            ShopOrderPageItemStatusRetriever.Retrieve(dbOrder),
            new ShopProductPageItem(dbOrder.ShopProduct,
                string.IsNullOrEmpty(dbOrder.ShopProduct.Images) ? new() : _imagesDictionaryConverter.Deserialize(dbOrder.ShopProduct.Images),
                string.IsNullOrEmpty(dbOrder.ShopProduct.ImagesForLocalization) ? new() : _imagesForLocalizationDictionaryConverter.Deserialize(dbOrder.ShopProduct.ImagesForLocalization), null),
            !string.IsNullOrEmpty(dbOrder.FieldForm) ? JObject.Load(new LowerCasePropertyNameJsonReader(new StringReader(dbOrder.FieldForm))) : null,
            string.IsNullOrEmpty(dbOrder.Properties) ? null : JObject.Load(new LowerCasePropertyNameJsonReader(new StringReader(dbOrder.Properties))));
    }
}
