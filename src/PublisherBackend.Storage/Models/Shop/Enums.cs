/*
 * Shop enums with explicit integer values, so stored numbers stay fixed if members are reordered;
 * each zero member names an unknown or undefined state.
 */
namespace PublisherBackend.Storage.Models.Shop;

public enum ProductType
{
    Ordinary = 0,
    Gift = 1,
    PerfectFit = 2,
    Permission = 3,
    Exchange = 4,
    PromoCode = 5
}

public enum FieldFormFillingType
{
    Unknown = 0,
    BeforePayment = 1,
    AfterPayment = 2,
    Everywhere = 3
}

public enum ShopOrderCheckStatus
{
    Undefined = 0,
    Approved = 1,
    Disapproved = 2
}

public enum ShopOrderCommitmentStatus
{
    Undefined = 0,
    Committed = 1,
    Uncommitted = 2,
    Paid = 3,
    Rejected = 4
}
