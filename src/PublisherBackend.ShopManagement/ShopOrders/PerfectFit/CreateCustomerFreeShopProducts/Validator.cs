/*
 * Validates the command's basic shape: CustomerId must be present and at most 100 characters.
 * ShopProductsCodes must be non-empty, with no blank entries.
 */
using FluentValidation;
using PublisherBackend.ShopManagement.Contracts.ShopOrders.PerfectFit.CreateCustomerFreeShopProducts;

namespace PublisherBackend.ShopManagement.ShopOrders.PerfectFit.CreateCustomerFreeShopProducts;

public class Validator : AbstractValidator<Command>
{
    public Validator()
    {
        RuleFor(x => x.CustomerId)
            .NotEmpty().WithMessage("missing")
            .MaximumLength(100).WithMessage("tooLong");

        // Cascade Stop skips the Must check when the list is null or empty.
        RuleFor(x => x.ShopProductsCodes).Cascade(CascadeMode.Stop)
            .NotEmpty().WithMessage("missing")
            .Must(x => x.All(c => !string.IsNullOrEmpty(c))).WithMessage("invalid");
    }
}
