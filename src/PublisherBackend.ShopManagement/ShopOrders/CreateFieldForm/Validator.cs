/*
 * Rejects a field-form submission unless a form is given, the order has no stored form yet, and
 * the product's filling type is Everywhere.
 */
using FluentValidation;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.CreateFieldForm;

public class Validator : AbstractValidator<Command>
{
    public Validator(ShopOrder dbShopOrder)
    {
        // Example: an order whose FieldForm already holds text fails with alreadyExists, however
        // valid the new form is.
        RuleFor(x => x.FieldForm).NotNull().WithMessage("missing").Must(x => dbShopOrder.FieldForm == null).WithMessage("alreadyExists");

        RuleFor(x => x).Must(x => dbShopOrder.ShopProduct.FieldFormFillingType == FieldFormFillingType.Everywhere).WithMessage("notSupported");
    }
}
