/*
 * Validates the update command with FluentValidation, first through field rules on name, price,
 * currency, dates, external id and product type. A final async rule on the whole command loads the
 * stored, non-deleted product that matches both the command's Id and PublisherId. It checks
 * Properties against that stored product type rather than against the command's ProductType. For
 * the three types that use nested validators, a bad Properties object makes ValidateAndThrowAsync
 * throw a ValidationException instead of yielding the "invalid" message.
 */
using FluentValidation;
using FluentValidation.Results;
using MediatR;
using PublisherBackend.ShopManagement.ShopProduct.ProductTypePropertiesModels;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;
using PublisherBackend.ShopManagement.ShopProduct.Management.Create.Validators;
using Core.Storage.EntityFrameworkCore;

using Microsoft.EntityFrameworkCore;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Update;

public class Validator : AbstractValidator<Command>
{
    public Validator(
        PublisherBackendDbContext dbContext,
        IMediator mediator)
    {
        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(100)
                .WithMessage("tooLong");

        RuleFor(x => x.Price)
            .GreaterThan(0)
                .WithMessage("invalid");

        RuleFor(x => x.Currency)
            .NotEmpty()
                .WithMessage("missing");
        
        // Order is checked only when both dates are given, so either date alone passes, and equal
        // start and finish dates fail.
        When(x => x.StartedAt.HasValue && x.FinishedAt.HasValue, () => 
            RuleFor(x => x)
                .Must(x => x.StartedAt < x.FinishedAt)
                    .WithMessage("dateRangeInvalid")
        );

        // A null or empty ExternalId skips the length check.
        RuleFor(x => x.ExternalId)
            .MaximumLength(100)
                .WithMessage("tooLong")
            .When(x => !string.IsNullOrEmpty(x.ExternalId));
        
        RuleFor(x => x.ProductType)
            .IsInEnum()
                .WithMessage("invalid");

        RuleFor(x => x)
            .MustAsync(async (x, c) =>
            {
                // This is null when no live product has this id under this publisher.
                var productType = (await dbContext.ShopProducts
                    .NotDeleted()
                    .FirstOrDefaultAsync(i => i.Id == x.Id && i.PublisherId == x.PublisherId))?.ProductType;

                
                switch (productType)
                {
                    // The `when` guard covers all three types, so these types require Properties,
                    // and a non-null value falls through to the matching case below.
                    case ProductType.Permission or ProductType.Exchange or ProductType.PromoCode when x.Properties == null:
                        return false;
                    case ProductType.Permission:
                        await new PermissionProductValidator(dbContext)
                            .ValidateAndThrowAsync(x.Properties!.ToObject<PermissionTypeProperties>());
                        break;
                    case ProductType.Exchange:
                        await new ExchangeProductValidator()
                            .ValidateAndThrowAsync(x.Properties!.ToObject<ExchangeProductProperties>());
                        break;
                    case ProductType.PromoCode:
                        await new PromoCodeProductValidator(mediator, x.PublisherId)
                            .ValidateAndThrowAsync(x.Properties!.ToObject<PromoCodeTypeProperties>());
                        break;
                    case ProductType.Ordinary:
                    case ProductType.Gift:
                    case ProductType.PerfectFit:
                        // For these types Properties is optional, but if present it must convert
                        // to a non-null object.
                        return x.Properties == null || x.Properties.ToObject<ProductTypeProperties>() != null;
                    // An unknown product passes this rule.
                    case null:
                        break;
                };

                return true;
            }).WithMessage("invalid");
    }
}
