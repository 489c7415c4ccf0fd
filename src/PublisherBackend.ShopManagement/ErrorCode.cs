/*
 * Error code strings; each constant uses nameof, so its value is exactly its own camelCase name,
 * such as "notFound".
 */
namespace PublisherBackend.ShopManagement;

public static class ErrorCode
{
    public const string missing = nameof(missing);
    public const string tooLong = nameof(tooLong);
    public const string invalid = nameof(invalid);
    public const string duplicate = nameof(duplicate);
    public const string dateRangeInvalid = nameof(dateRangeInvalid);
    public const string notFound = nameof(notFound);
}
