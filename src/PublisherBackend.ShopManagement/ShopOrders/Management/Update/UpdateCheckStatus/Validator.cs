/*
 * Rejects a check when the order was already checked, or when its product's field form must be
 * filled after payment and FieldForm is still empty; rules read the loaded order, so one validator
 * is built per order.
 */
using FluentValidation;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.Update.UpdateCheckStatus;

public class Validator : AbstractValidator<Command>
{
    public Validator(
        PublisherBackend.Storage.Models.Shop.ShopOrder dbOrder)
    {
        RuleFor(x => x.CheckStatus)
            .Must(_ => dbOrder.CheckedAt == null)
            .WithMessage("alreadyApproved");
        // Unknown and BeforePayment pass with no form; any other filling type needs a non-empty
        // FieldForm.
        RuleFor(x => x.CheckStatus)
            .Must(_ => dbOrder.ShopProduct.FieldFormFillingType == FieldFormFillingType.Unknown
                       || dbOrder.ShopProduct.FieldFormFillingType == FieldFormFillingType.BeforePayment
                       || !string.IsNullOrEmpty(dbOrder.FieldForm))
            .WithMessage("isBlocked");
    }
}
