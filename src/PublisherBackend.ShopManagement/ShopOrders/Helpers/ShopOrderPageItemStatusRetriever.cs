/*
 * Works out the display status of a shop order from its product's form-filling mode, its field
 * form, and its check and commitment outcomes. A first pass decides whether the form counts as
 * done. Only a completed form lets the check and commitment results change the status, and the
 * commitment is applied last, so it overrides the check.
 */
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Helpers;

public static class ShopOrderPageItemStatusRetriever
{
    public static ShopOrderStatusType Retrieve(ShopOrder order)
    {
        // Unknown and BeforePayment count as completed whatever FieldForm holds, and unlisted enum
        // values give New.
        var result = order.ShopProduct.FieldFormFillingType switch
        {
            FieldFormFillingType.Unknown => ShopOrderStatusType.FieldFormCompleted,
            FieldFormFillingType.BeforePayment => ShopOrderStatusType.FieldFormCompleted,
            FieldFormFillingType.AfterPayment => string.IsNullOrEmpty(order.FieldForm)
                ? ShopOrderStatusType.New
                : ShopOrderStatusType.FieldFormCompleted,
            FieldFormFillingType.Everywhere => string.IsNullOrEmpty(order.FieldForm)
                ? ShopOrderStatusType.New
                : ShopOrderStatusType.FieldFormCompleted,
            _ => ShopOrderStatusType.New
        };
        // For example, AfterPayment with an empty FieldForm stays New even when CheckedAt and
        // CommittedAt are set.
        if (result == ShopOrderStatusType.FieldFormCompleted)
        {
            if (order.CheckedAt.HasValue)
            {
                result = order.CheckStatus switch
                {
                    ShopOrderCheckStatus.Approved => ShopOrderStatusType.Approved,
                    ShopOrderCheckStatus.Disapproved => ShopOrderStatusType.Disapproved,
                    _ => result
                };
            }

            // An approved and paid order ends as Paid. A committed order whose status is neither
            // Paid nor Rejected keeps the status from the check.
            if (order.CommittedAt.HasValue)
            {
                result = order.CommitmentStatus switch
                {
                    ShopOrderCommitmentStatus.Paid => ShopOrderStatusType.Paid,
                    ShopOrderCommitmentStatus.Rejected => ShopOrderStatusType.Rejected,
                    _ => result
                };
            }
        }

        return result;
    }
}
