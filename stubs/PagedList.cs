// Stand-in for the maker's DRALAVAN.Lib.Data.PagedList, which cannot be had: one page of a query.
using Microsoft.EntityFrameworkCore;

namespace DRALAVAN.Lib.Data.PagedList;

public interface IPagedList<T>
{
    /// <summary>
    /// Counted from IndexFrom.
    /// </summary>
    int PageIndex { get; }
    int PageSize { get; }
    int IndexFrom { get; }
    int TotalCount { get; }
    IList<T> Items { get; }
}

public class PagedList<T> : IPagedList<T>
{
    public int PageIndex { get; init; }
    public int PageSize { get; init; }
    public int IndexFrom { get; init; }
    public int TotalCount { get; init; }
    public IList<T> Items { get; init; }
}

public static class QueryablePageListExtensions
{
    /// <summary>
    /// Reads page pageIndex, where the first page is numbered indexFrom.
    /// </summary>
    public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize,
        int indexFrom = 0, CancellationToken cancellationToken = default)
    {
        var count = await source.CountAsync(cancellationToken);
        var items = await source.Skip((pageIndex - indexFrom) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
        return new PagedList<T>
        {
            PageIndex = pageIndex,
            PageSize = pageSize,
            IndexFrom = indexFrom,
            TotalCount = count,
            Items = items,
        };
    }
}
