/*
 * Creates a shop product for a publisher from a MediatR request. The handler validates the
 * command, then either reuses a soft-deleted product with the same code and publisher or adds a
 * new one. It copies the request fields onto that entity, adjusting some of them by product type,
 * and assigns a sort order before saving. The result is then loaded by sending a Get query through
 * the mediator.
 */
using Core.Serialization;
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;
using PublisherBackend.ShopManagement.ShopProduct.Management.Create.Validators;
using PublisherBackend.ShopManagement.ShopProduct.Helpers;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Create;

/// <summary>
/// Carries every editable product field. Images and ImagesForLocalization may be null, and the
/// handler then leaves the stored images as they are. Properties is type-specific JSON that is
/// converted according to ProductType.
/// </summary>
public sealed record Command(
    Guid PublisherId,
    string Code,
    string Name,
    long Price,
    string Currency,
    DateTime? StartedAt,
    DateTime? FinishedAt,
    string? Description,
    string? Hint,
    bool IsActive,
    bool IsDeliverable,
    int? StockLimit,
    int? OrdersPerCustomerLimit,
    Dictionary<string, ShopProductImage>? Images,
    Dictionary<string, Dictionary<string, ShopProductImage>>? ImagesForLocalization,
    bool AllowAutoApproveOrder,
    ProductType ProductType,
    bool OrderAvailableOnlyByAdmin,
    FieldFormFillingType FieldFormFillingType,
    JObject? Properties
) : IRequest<PublisherBackend.ShopManagement.ShopProduct.ShopProduct>;

public class CommandHandler(
    IMediator mediator,
    PublisherBackendDbContext dbContext,
    IJsonObjectConverter<Dictionary<string, ShopProductImage>> imagesDictionaryConverter,
    IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>>> imagesForLocalizationDictionaryConverter)
    : IRequestHandler<Command, PublisherBackend.ShopManagement.ShopProduct.ShopProduct>
{
    private readonly IMediator _mediator = mediator;
    private readonly PublisherBackendDbContext _dbContext = dbContext;
    private readonly IJsonObjectConverter<Dictionary<string, ShopProductImage>> _imagesDictionaryConverter = imagesDictionaryConverter;
    private readonly IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>>> _imagesForLocalizationDictionaryConverter = imagesForLocalizationDictionaryConverter;

    public async Task<PublisherBackend.ShopManagement.ShopProduct.ShopProduct> Handle(Command request,
        CancellationToken cancellationToken)
    {
        // Validation runs before any query or change, so an invalid command throws and nothing is
        // written.
        await new Validator(_dbContext, _mediator).ValidateAndThrowAsync(request, cancellationToken);
        var now = DateTime.UtcNow;

        // Check whether a product with this code was deleted for the same publisher; if so, restore it
        var dbProduct = await _dbContext.ShopProducts
            .Where(x => x.DeletedAt != null && x.Code == request.Code && x.PublisherId == request.PublisherId)
            .SingleOrDefaultAsync(cancellationToken);
        // A restored product keeps its original Id and CreatedAt. SingleOrDefaultAsync throws if
        // more than one deleted product matches the code and publisher.
        if (dbProduct != null)
        {
            dbProduct.DeletedAt = null;
        }
        else
        {
            // Id, Code and CreatedAt are set only on this path; every field below is overwritten
            // for both new and restored products.
            dbProduct = new PublisherBackend.Storage.Models.Shop.ShopProduct()
            {
                Id = Guid.NewGuid(), PublisherId = request.PublisherId, CreatedAt = now, Code = request.Code
            };
            _dbContext.ShopProducts.Add(dbProduct);
        }

        dbProduct.Name = request.Name;
        dbProduct.Price = request.Price;
        dbProduct.Currency = request.Currency;
        dbProduct.StartedAt = request.StartedAt;
        dbProduct.FinishedAt = request.FinishedAt;
        dbProduct.Description = request.Description;
        dbProduct.Hint = request.Hint;
        dbProduct.IsActive = request.IsActive;
        dbProduct.IsDeliverable = request.IsDeliverable;
        // StockLimit is not applicable for Exchange products
        dbProduct.StockLimit = request.ProductType == ProductType.Exchange ? null : request.StockLimit;
        // Promo code products default to one order per customer when no limit is given, so null
        // becomes 1 while 5 stays 5; other types keep the request value unchanged.
        dbProduct.OrdersPerCustomerLimit = request.ProductType == ProductType.PromoCode
            ? request.OrdersPerCustomerLimit ?? 1
            : request.OrdersPerCustomerLimit;
        dbProduct.AllowAutoApproveOrder = request.AllowAutoApproveOrder;
        dbProduct.ProductType = request.ProductType;
        dbProduct.OrderAvailableOnlyByAdmin = request.OrderAvailableOnlyByAdmin;
        dbProduct.FieldFormFillingType = request.FieldFormFillingType;
        dbProduct.Properties =
            ProductPropertiesConvertor.ConvertToDbModel(request.Properties, request.ProductType);

        // When Images is null, a restored product keeps its previously serialized images and a new
        // one keeps the entity default; the same holds for ImagesForLocalization below.
        if (request.Images != null)
        {
            dbProduct.Images = _imagesDictionaryConverter.Serialize(request.Images);
        }

        if (request.ImagesForLocalization != null)
        {
            dbProduct.ImagesForLocalization = _imagesForLocalizationDictionaryConverter.Serialize(request.ImagesForLocalization);
        }

        dbProduct.UpdatedAt = now;
        // The count runs against the database before SaveChanges, so neither the added row nor the
        // restore is counted yet. With three products passing NotDeleted for this publisher, the
        // product gets sort order 3 and is placed after them.
        var nextSortOrder = await _dbContext.ShopProducts.NotDeleted().CountAsync(x => x.PublisherId == request.PublisherId, cancellationToken);
        dbProduct.SortOrder = nextSortOrder;
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The response is rebuilt by the Get query from the saved product instead of being mapped
        // from the tracked entity.
        return await _mediator.Send(
            new PublisherBackend.ShopManagement.ShopProduct.Management.Get.Query(dbProduct.Id, dbProduct.PublisherId));
    }
}
