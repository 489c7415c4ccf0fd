/*
 * Validates a create-product command: it checks the code's format and uniqueness, the name, price,
 * currency and date range, and then checks the JSON Properties according to the product type.
 * Permission, exchange and promo code properties each go to their own validator, built per call.
 * Those validators use ValidateAndThrowAsync, so their failures are thrown as a
 * ValidationException rather than collected here. Stock and orders-per-customer limits depend on
 * the product type.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;
using FluentValidation;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage;
using Core.Storage.EntityFrameworkCore;
using PublisherBackend.ShopManagement.ShopProduct.Management.Create.Validators;
using PublisherBackend.ShopManagement.ShopProduct.ProductTypePropertiesModels;
using PublisherBackend.Storage.Models.Shop;
using MediatR;


namespace PublisherBackend.ShopManagement.ShopProduct.Management.Create;

public class Validator : AbstractValidator<Command>
{
    public Validator(PublisherBackendDbContext dbContext, IMediator mediator)
    {
        // The pattern allows only letters, digits, hyphen and underscore, e.g. "gold-pack_2"
        // passes and "gold pack" fails on the space.
        RuleFor(x => x.Code).NotEmpty().WithMessage(ErrorCode.missing)
            .MaximumLength(100).WithMessage(ErrorCode.tooLong)
            .Matches("^[a-zA-Z\\d\\-_]+$", RegexOptions.Compiled).WithMessage(ErrorCode.invalid)
            .MustAsync(async (request, code, ct) =>
                    !await dbContext.ShopProducts.NotDeleted().AsNoTracking()
                        .AnyAsync(y => y.Code == code && y.PublisherId == request.PublisherId))
            .WithMessage(ErrorCode.duplicate);

        RuleFor(x => x.Name).NotEmpty()
            .MaximumLength(100).WithMessage(ErrorCode.tooLong);

        RuleFor(x => x.Price).GreaterThan(0).WithMessage(ErrorCode.invalid);
        RuleFor(x => x.Currency).NotEmpty().WithMessage(ErrorCode.missing);

        // The rule exists only when both dates are set, so one date or none passes; the comparison
        // is strict, so equal start and finish times fail.
        When(x => x.StartedAt.HasValue && x.FinishedAt.HasValue, () =>
        {
            RuleFor(x => x).Must(x => 
                (x.StartedAt.HasValue && x.FinishedAt.HasValue) && 
                x.StartedAt < x.FinishedAt).WithMessage(ErrorCode.dateRangeInvalid);
        });
        
        RuleFor(x => x.ProductType).IsInEnum().WithMessage(ErrorCode.invalid);

        RuleFor(x => x.Properties).MustAsync(async (x, properties, _) =>
        {
            switch (x.ProductType)
            {
                // The when guard covers all three types, so a null Properties fails here before
                // the cases below call ToObject on it, which would throw on a null reference.
                case ProductType.Permission or ProductType.Exchange or ProductType.PromoCode when x.Properties == null:
                    return false;
                case ProductType.Permission:
                    await new PermissionProductValidator(dbContext)
                        .ValidateAndThrowAsync(x.Properties.ToObject<PermissionTypeProperties>());
                    break;
                case ProductType.Exchange:
                    await new ExchangeProductValidator().ValidateAndThrowAsync(x.Properties.ToObject<ExchangeProductProperties>());
                    break;
                case ProductType.PromoCode:
                    await new PromoCodeProductValidator(mediator, x.PublisherId)
                        .ValidateAndThrowAsync(x.Properties.ToObject<PromoCodeTypeProperties>());
                    break;
                case ProductType.Ordinary:
                case ProductType.Gift:
                case ProductType.PerfectFit:
                    // For these types Properties is optional; when present, it must convert to the
                    // base properties model.
                    return  x.Properties == null || x.Properties.ToObject<ProductTypeProperties>() != null;
            }
            return true;
        }).WithMessage(ErrorCode.invalid);

        // AllValidators ties the condition to the Must above: promo code products must leave the
        // stock limit unset, and other types skip the check.
        RuleFor(x => x.StockLimit).Must(x => x == null).WithMessage(ErrorCode.invalid)
            .When(x => x.ProductType == ProductType.PromoCode, ApplyConditionTo.AllValidators);

        // For permission products a given limit must be exactly 1, e.g. 2 fails; null passes.
        RuleFor(x => x.OrdersPerCustomerLimit).Must(x => x == 1).WithMessage(ErrorCode.invalid)
            .When(x => x.OrdersPerCustomerLimit != null && x.ProductType == ProductType.Permission, ApplyConditionTo.AllValidators);
    }
}
