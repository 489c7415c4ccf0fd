// Stand-in for the maker's Core library (Core.Contracts): paging, sorting and count contracts, called members only.
namespace Core.Contracts;

public interface IPageableRequest
{
    uint? Page { get; }
    uint? PageSize { get; }
    uint MinPageCount { get; }
    uint MaxPageCount { get; }
    uint DefaultPageCount { get; }
}

public static class PageableRequestExtensions
{
    public static T As<T>(this object request) => (T)request;

    /// <summary>Page number from 0 and page size clamped to the request's bounds, its default when absent.</summary>
    public static (uint Page, uint PageSize) GetNormalizedValues(this IPageableRequest request) =>
        (request.Page ?? 0, Math.Clamp(request.PageSize ?? request.DefaultPageCount, request.MinPageCount, request.MaxPageCount));
}

public class PageableReadOnlyCollection<T>
{
    public uint TotalCount { get; set; }
    public IReadOnlyCollection<T> Items { get; set; } = Array.Empty<T>();

    public PageableReadOnlyCollection()
    {
    }

    public PageableReadOnlyCollection(int totalCount, IEnumerable<T> items)
    {
        TotalCount = (uint)totalCount;
        Items = items.ToList();
    }
}

public enum SortDirectionType
{
    Asc,
    Desc
}

public class TotalAndAffectedCounts
{
    public uint TotalCount { get; set; }
    public uint AffectedCount { get; set; }
}
