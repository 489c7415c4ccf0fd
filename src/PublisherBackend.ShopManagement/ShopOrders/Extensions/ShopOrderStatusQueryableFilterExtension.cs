/*
 * Narrows an order query to the orders that belong to one status, expressed as EF Core predicates
 * on the order and its product.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Extensions;

public static class ShopOrderStatusQueryableFilterExtension
{
    /// <summary>
    /// New means no form yet on a product filled AfterPayment or Everywhere; FieldFormCompleted
    /// means unchecked and either holding a form or needing none (BeforePayment or Unknown).
    /// Example: FieldForm null, product AfterPayment, CheckedAt null matches New but not
    /// FieldFormCompleted. Each branch is a separate predicate, not a checked progression. Unknown
    /// returns the query unfiltered, and an undefined enum value throws SwitchExpressionException.
    /// </summary>
    public static IQueryable<ShopOrder> Filter(this IQueryable<ShopOrder> query, ShopOrderStatusType status) => status switch
    {
        ShopOrderStatusType.New => query.Where(x => x.FieldForm == null && (x.ShopProduct.FieldFormFillingType == FieldFormFillingType.AfterPayment || x.ShopProduct.FieldFormFillingType == FieldFormFillingType.Everywhere)),
        ShopOrderStatusType.FieldFormCompleted => query.Where(x => x.CheckedAt == null && (x.FieldForm != null || x.ShopProduct.FieldFormFillingType == FieldFormFillingType.BeforePayment || x.ShopProduct.FieldFormFillingType == FieldFormFillingType.Unknown)),
        ShopOrderStatusType.Disapproved => query.Where(x => x.CheckStatus == ShopOrderCheckStatus.Disapproved),
        ShopOrderStatusType.Approved => query.Where(x => x.CheckStatus == ShopOrderCheckStatus.Approved && x.CommittedAt == null),
        ShopOrderStatusType.Paid => query.Where(x => x.CommitmentStatus == ShopOrderCommitmentStatus.Paid),
        ShopOrderStatusType.Rejected => query.Where(x => x.CommitmentStatus == ShopOrderCommitmentStatus.Rejected),
        ShopOrderStatusType.Unknown => query,
        _ => throw new SwitchExpressionException(status)
    };
}
