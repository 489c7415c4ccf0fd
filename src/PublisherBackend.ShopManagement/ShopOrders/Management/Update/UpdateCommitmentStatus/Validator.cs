/*
 * Guards a commitment-status change against the stored order: the product type must be supported,
 * the order approved by check and not yet Paid, the requested status different from the current
 * one, and any required field form filled. Every rule reads dbOrder, so the validator is built per
 * order.
 */
using FluentValidation;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.Update.UpdateCommitmentStatus;

public class Validator : AbstractValidator<Command>
{
    public Validator(
        PublisherBackend.Storage.Models.Shop.ShopOrder dbOrder)
    {
        // Only Ordinary and Gift pass; every other listed or unlisted product type fails with
        // notSupported.
        RuleFor(x => x.CommitmentStatus)
            .Must(x => dbOrder.ShopProduct.ProductType switch
            {
                ProductType.Ordinary => true,
                ProductType.PerfectFit => false,
                ProductType.Permission => false,
                ProductType.Exchange => false,
                ProductType.PromoCode => false,
                ProductType.Gift => true,
                _ => false,
            })
            .WithMessage("notSupported");
        RuleFor(x => x.CommitmentStatus)
            .Must(_ => dbOrder.CheckStatus == ShopOrderCheckStatus.Approved)
            .WithMessage("isBlocked");
        RuleFor(x => x.CommitmentStatus)
            .Must(_ => dbOrder.CommitmentStatus != ShopOrderCommitmentStatus.Paid)
            .WithMessage("isBlocked");
        // Requesting the status the order already holds fails with alreadyApproved.
        RuleFor(x => x.CommitmentStatus)
            .Must(x => dbOrder.CommitmentStatus != x)
            .WithMessage("alreadyApproved");
        // Same form rule as for check status: Unknown and BeforePayment pass, other types need
        // FieldForm filled.
        RuleFor(x => x.CommitmentStatus)
            .Must(_ => dbOrder.ShopProduct.FieldFormFillingType == FieldFormFillingType.Unknown
                       || dbOrder.ShopProduct.FieldFormFillingType == FieldFormFillingType.BeforePayment
                       || !string.IsNullOrEmpty(dbOrder.FieldForm))
            .WithMessage("isBlocked");
    }
}
