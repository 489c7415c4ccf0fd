using FluentValidation;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.Update.UpdateCheckStatus;

public class Validator : AbstractValidator<Command>
{
    public Validator(
        ShopOrder dbOrder)
    {
        RuleFor(x => x.CheckStatus)
            .Must(_ => dbOrder.CheckedAt == null)
            .WithMessage("alreadyApproved");
        RuleFor(x => x.CheckStatus)
            .Must(_ => dbOrder.ShopProduct.FieldFormFillingType == FieldFormFillingType.Все
                       || dbOrder.ShopProduct.FieldFormFillingType == FieldFormFillingType.По_выбору
                       || !string.IsNullOrEmpty(dbOrder.FieldForm))
            .WithMessage("isBlocked");
    }
}
