/*
 * Validates the properties of an exchange product: the object must be present, its Amount must be
 * above zero (message "invalid") and its Currency must be non-empty (message "missing").
 */
using FluentValidation;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Create.Validators;

public class ExchangeProductValidator : AbstractValidator<ExchangeProductProperties>
{
    public ExchangeProductValidator()
    {
        RuleFor(x => x).NotNull()
            .ChildRules(rules =>
            {
                rules.RuleFor(x => x.Amount).GreaterThan(0).WithMessage("invalid");
                rules.RuleFor(x => x.Currency).NotEmpty().WithMessage("missing");
            });
    }
}
