using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Helpers;

public static class ShopOrderPageItemStatusRetriever
{
    public static ShopOrderStatusType Retrieve(ShopOrder order)
    {
        var result = order.ShopProduct.FieldFormFillingType switch
        {
            FieldFormFillingType.NotRequired => ShopOrderStatusType.FieldFormCompleted,
            FieldFormFillingType.RequiredManually => ShopOrderStatusType.FieldFormCompleted,
            FieldFormFillingType.Optional => string.IsNullOrEmpty(order.FieldForm)
                ? ShopOrderStatusType.FieldFormNotCompleted
                : ShopOrderStatusType.FieldFormCompleted,
            FieldFormFillingType.RequiredAutomatically => string.IsNullOrEmpty(order.FieldForm)
                ? ShopOrderStatusType.FieldFormNotCompleted
                : ShopOrderStatusType.FieldFormCompleted,
            _ => ShopOrderStatusType.New
        };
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
