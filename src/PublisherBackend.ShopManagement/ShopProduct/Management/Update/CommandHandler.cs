/*
 * Applies an update request to an existing shop product and returns the product as the read query
 * sees it afterwards. The request is validated first, then a per-product lock is taken and held
 * until the method returns, so loading, saving and re-reading happen under it. Scalar fields are
 * overwritten unconditionally, while images and properties change only when supplied. The result
 * is built by sending a Get Query through the mediator.
 */
using Core.Exceptions;
using Core.Serialization;
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using PublisherBackend.ShopManagement.Locking;
using PublisherBackend.ShopManagement.ShopProduct.Helpers;
using PublisherBackend.ShopManagement.ShopProduct.Management.Get;
using PublisherBackend.Storage;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Models = PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Update;

public class CommandHandler : IRequestHandler<Command, PublisherBackend.ShopManagement.ShopProduct.ShopProduct>
{
    private readonly IMediator _mediator;
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IShopLocker _shopLocker;
    private readonly IJsonObjectConverter<Dictionary<string, ShopProductImage>?> _imagesDictionaryConverter;
    private readonly IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>?>?> _imagesForLocalizationDictionaryConverter;

    public CommandHandler(
        IMediator mediator,
        PublisherBackendDbContext dbContext,
        IShopLocker shopLocker,
        IJsonObjectConverter<Dictionary<string, ShopProductImage>?> imagesDictionaryConverter,
        IJsonObjectConverter<Dictionary<string, Dictionary<string, ShopProductImage>?>?> imagesForLocalizationDictionaryConverter)
    {
        _mediator = mediator;
        _dbContext = dbContext;
        _shopLocker = shopLocker;
        _imagesDictionaryConverter = imagesDictionaryConverter;
        _imagesForLocalizationDictionaryConverter = imagesForLocalizationDictionaryConverter;
    }

    public async Task<PublisherBackend.ShopManagement.ShopProduct.ShopProduct> Handle(Command request, CancellationToken cancellationToken)
    {
        // Validation runs before the lock is taken and before the row is loaded, so invalid
        // requests never hold the lock.
        await new Validator(_dbContext, _mediator).
            ValidateAndThrowAsync(request, cancellationToken);

        // The disposable is released when Handle exits, including when it throws.
        using var _ = await _shopLocker.TryLockProductById(request.Id);

        // Matching on both Id and PublisherId means a product owned by another publisher, or one
        // excluded by NotDeleted, produces NotFoundException rather than an update.
        var dbProduct = await _dbContext.ShopProducts
                            .NotDeleted()
                            .FirstOrDefaultAsync(x => x.Id == request.Id && x.PublisherId == request.PublisherId, cancellationToken)
                        ?? throw new NotFoundException();

        dbProduct.Name = request.Name;
        dbProduct.Price = request.Price;
        dbProduct.Currency = request.Currency;
        dbProduct.StartedAt = request.StartedAt;
        dbProduct.FinishedAt = request.FinishedAt;
        dbProduct.Description = request.Description;
        dbProduct.Hint = request.Hint;
        dbProduct.IsActive = request.IsActive;
        dbProduct.IsDeliverable = request.IsDeliverable;
        // For example, an Exchange request with StockLimit 50 stores null. Any other type stores
        // 50 as given.
        dbProduct.StockLimit = request.ProductType == Models.ProductType.Exchange
            ? null
            : request.StockLimit;
        dbProduct.OrdersPerCustomerLimit = request.OrdersPerCustomerLimit;
        dbProduct.AllowAutoApproveOrder = request.AllowAutoApproveOrder;
        dbProduct.ProductType = request.ProductType;
        dbProduct.OrderAvailableOnlyByAdmin = request.OrderAvailableOnlyByAdmin;
        dbProduct.FieldFormFillingType = request.FieldFormFillingType;

        // A null dictionary leaves the stored images untouched. A non-null one, even if empty,
        // replaces them with its serialized form.
        if (request.Images is not null)
            dbProduct.Images = _imagesDictionaryConverter.Serialize(request.Images);

        if (request.ImagesForLocalization is not null)
            dbProduct.ImagesForLocalization = _imagesForLocalizationDictionaryConverter.Serialize(request.ImagesForLocalization);

        // Conversion uses the request's ProductType, which is the type just assigned above, so
        // properties are shaped for the new type.
        if (request.Properties is not null)
            dbProduct.Properties = ProductPropertiesConvertor.ConvertToDbModel(request.Properties, request.ProductType);

        // UpdatedAt is stamped in UTC just before saving.
        dbProduct.UpdatedAt = DateTime.UtcNow;

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The response is re-read through the Get query after saving instead of being mapped from
        // dbProduct, so it has the same shape as a normal fetch.
        return await _mediator.Send(new Query(dbProduct.Id, dbProduct.PublisherId), default);
    }
}
