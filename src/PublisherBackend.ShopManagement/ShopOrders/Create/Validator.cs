/*
 * Validates an order-creation command against the database. The ProductId rule loads the
 * publisher's non-deleted product into a field that the FieldForm rule reads afterwards, so the
 * FieldForm check depends on running after that lookup.
 */
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Create;

public class Validator : AbstractValidator<Command>
{
    private PublisherBackend.Storage.Models.Shop.ShopProduct? _shopProduct;

    public Validator(PublisherBackendDbContext dbContext)
    {
        RuleFor(x => x.CustomerId)
            .NotEmpty()
            .WithMessage("missing")
            .MaximumLength(100)
            .WithMessage("tooLong");
        RuleFor(x => x.ProductId)
            .MustAsync(async (command, x, _) => await GetProduct(x, command.PublisherId, dbContext))
            .WithMessage("invalid");
        // A field form is required only for products filled in before payment. If the product was
        // not found, the field is null and this rule passes, leaving the error on ProductId.
        RuleFor(x => x.FieldForm)
            .Must(x => _shopProduct?.FieldFormFillingType != FieldFormFillingType.BeforePayment || x != null)
            .WithMessage("invalid");
    }

    private async Task<bool> GetProduct(Guid productId, Guid publisherId, PublisherBackendDbContext dbContext)
    {
        _shopProduct = await dbContext.ShopProducts.NotDeleted().AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == productId && x.PublisherId == publisherId);

        return _shopProduct != null;
    }
}
