/*
 * Returns one customer's shop order as ShopOrderInfo without changing anything. Handle loads the
 * order and its product through NotDeleted, matched on order, publisher and customer ids. It
 * computes the order's status and refuses orders still waiting for a field form. It then assembles
 * the response from the entity, deserializing product images and parsing the product's and order's
 * JSON texts.
 */
using System.IO;
using Core.Exceptions;
using FluentValidation;
using FluentValidation.Results;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.Extensions.JsonReader;
using Core.Serialization;
using Core.Storage.EntityFrameworkCore;
using PublisherBackend.ShopManagement.ShopOrders.Helpers;
using PublisherBackend.Storage;


namespace PublisherBackend.ShopManagement.ShopOrders.Get;

public class QueryHandler : IRequestHandler<Query, ShopOrderInfo>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IJsonObjectConverter<Dictionary<string, ShopProductImage>> _imagesDictionaryConverter;
    private readonly IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>>> _imagesForLocalizationDictionaryConverter;

    public QueryHandler(PublisherBackendDbContext dbContext, IJsonObjectConverter<Dictionary<string, ShopProductImage>> imagesDictionaryConverter, IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>>> imagesForLocalizationDictionaryConverter)
    {
        _dbContext = dbContext;
        _imagesDictionaryConverter = imagesDictionaryConverter;
        _imagesForLocalizationDictionaryConverter = imagesForLocalizationDictionaryConverter;
    }

    public async Task<ShopOrderInfo> Handle(Query request, CancellationToken cancellationToken)
    {
        // AsNoTracking fits because nothing is saved here; an order that fails the NotDeleted
        // filter or any id match gives NotFoundException.
        var order = await _dbContext.ShopOrders
            .Include(x => x.ShopProduct)
            .NotDeleted()
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.ShopOrderId && x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId, cancellationToken) ?? throw new NotFoundException();

        // The status is computed once and reused both for this check and in the response.
        var pageItemStatus = ShopOrderPageItemStatusRetriever.Retrieve(order);
        // A New order, one whose form is still due, is reported as a FieldForm "missing"
        // validation failure rather than returned.
        if (pageItemStatus == ShopOrderStatusType.New)
            throw new ValidationException(new List<ValidationFailure>
            {
                new(nameof(order.FieldForm), "missing"),
            });

        // Unlike the create handler, the product's own Properties are also parsed here; any null
        // or empty JSON text becomes null and empty image columns become empty dictionaries.
        return new ShopOrderInfo(
            order.Id,
            order.Price,
            order.Currency,
            order.CreatedAt,
            pageItemStatus,
            new ShopProductPageItem(order.ShopProduct,
                string.IsNullOrEmpty(order.ShopProduct.Images) ? new() : _imagesDictionaryConverter.Deserialize(order.ShopProduct.Images),
                string.IsNullOrEmpty(order.ShopProduct.ImagesForLocalization) ? new() : _imagesForLocalizationDictionaryConverter.Deserialize(order.ShopProduct.ImagesForLocalization),
                string.IsNullOrEmpty(order.ShopProduct.Properties) ? null : JObject.Load(new LowerCasePropertyNameJsonReader(new StringReader(order.ShopProduct.Properties)))),
            string.IsNullOrEmpty(order.FieldForm) ? null : JObject.Load(new LowerCasePropertyNameJsonReader(new StringReader(order.FieldForm))),
            string.IsNullOrEmpty(order.Properties) ? null : JObject.Load(new LowerCasePropertyNameJsonReader(new StringReader(order.Properties))));
    }
}
