using FluentValidation;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.Update.UpdateCommitmentStatus;

public class Validator : AbstractValidator<Command>
{
    public Validator(
        ShopOrder dbOrder)
    {
        RuleFor(x => x.CommitmentStatus)
            .Must(x => dbOrder.ShopProduct.ProductType switch
            {
                ProductType.Отзыв => true,
                ProductType.прирост_подписчиков => false,
                ProductType.просмотры_видео => false,
                ProductType.лайки => false,
                ProductType.репосты => false,
                ProductType.Ответы_с_кодовым_словом => true,
                _ => false,
            })
            .WithMessage("notSupported");
        RuleFor(x => x.CommitmentStatus)
            .Must(_ => dbOrder.CheckStatus == ShopOrderCheckStatus.Одобрено)
            .WithMessage("isBlocked");
        RuleFor(x => x.CommitmentStatus)
            .Must(_ => dbOrder.CommitmentStatus != ShopOrderCommitmentStatus.Одобрено)
            .WithMessage("isBlocked");
        RuleFor(x => x.CommitmentStatus)
            .Must(x => dbOrder.CommitmentStatus != x)
            .WithMessage("alreadyApproved");
        RuleFor(x => x.CommitmentStatus)
            .Must(_ => dbOrder.ShopProduct.FieldFormFillingType == FieldFormFillingType.Все
                       || dbOrder.ShopProduct.FieldFormFillingType == FieldFormFillingType.По_выбору
                       || !string.IsNullOrEmpty(dbOrder.FieldForm))
            .WithMessage("isBlocked");
    }
}
