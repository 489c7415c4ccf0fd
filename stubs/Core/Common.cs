// Stand-in for the maker's Core library: exceptions, extensions, antifraud enum and soft-delete storage helpers.
using System.Linq.Expressions;
using Core.Storage.CommonInterfaces;

namespace Core.Exceptions
{
    public class NotFoundException : Exception
    {
    }
}

namespace Core.Antifraud
{
    public enum FraudReportEntityType
    {
        Customer
    }
}

namespace Core.Extensions
{
    public static class EnumerableExtensions
    {
        public static bool Empty<T>(this IEnumerable<T>? source) => source == null || !source.Any();

        public static bool NotEmpty<T>(this IEnumerable<T>? source) => !source.Empty();
    }

    public static class DateTimeExtensions
    {
        private static readonly TimeZoneInfo MoscowTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Moscow");

        public static DateTime ToMoscowTimeZone(this DateTime utcDateTime) =>
            TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc), MoscowTimeZone);
    }

    public static class Check
    {
        public static void NotNull(object? value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }
    }

    public static class Defaults
    {
        public const string Default24HourDateTimeFormat = "dd.MM.yyyy HH:mm:ss";
    }
}

namespace Core.Storage.CommonInterfaces
{
    public interface ISoftDeletable
    {
        DateTime? DeletedAt { get; set; }
    }
}

namespace Core.Storage.EntityFrameworkCore
{
    public static class SoftDeletableQueryableExtensions
    {
        public static IQueryable<T> NotDeleted<T>(this IQueryable<T> query) where T : class, ISoftDeletable =>
            query.Where(x => x.DeletedAt == null);
    }
}
