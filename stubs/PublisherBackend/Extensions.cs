// Stand-in for the back end's shared extensions: ordering by a sort direction and a JSON reader that lowers
// property names.
using System.Linq.Expressions;
using Core.Contracts;
using Newtonsoft.Json;

namespace PublisherBackend.Extensions
{
    public static class QueryableExtensions
    {
        public static IOrderedQueryable<T> OrderByWithOrderDirection<T, TKey>(this IQueryable<T> query,
            Expression<Func<T, TKey>> keySelector, SortDirectionType direction) =>
            direction == SortDirectionType.Desc ? query.OrderByDescending(keySelector) : query.OrderBy(keySelector);
    }
}

namespace PublisherBackend.Extensions.JsonReader
{
    public class LowerCasePropertyNameJsonReader(TextReader reader) : JsonTextReader(reader)
    {
        public override object? Value =>
            TokenType == JsonToken.PropertyName ? ((string)base.Value!).ToLowerInvariant() : base.Value;
    }
}
