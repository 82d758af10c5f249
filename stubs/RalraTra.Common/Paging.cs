// Stand-in for the maker's package RalraTra.Common (RalraTra.Common.Paging), which no registry
// serves: paging, sorting and search options bound from the query string, and the paged result.
namespace RalraTra.Common.Paging;

public class PagingOptions
{
    public int? Offset { get; set; }
    public int? Limit { get; set; }
}

public class PagedResult<T>
{
    public IEnumerable<T> Items { get; set; } = [];
    public int? Limit { get; set; }
    public int? Offset { get; set; }
    public int ItemsCount { get; set; }
    public int TotalItemsCount { get; set; }
}

/// <summary>Entries "Field" or "Field desc", e.g. ?orderBy=Name desc&amp;orderBy=Price.</summary>
public class SortOptions<TEntity, TModel>
{
    public string[] OrderBy { get; set; }
}

/// <summary>Entries "Field:text", e.g. ?search=Name:lamp.</summary>
public class SearchOptions<TEntity, TModel>
{
    public string[] Search { get; set; }
}

public enum OrderDirection
{
    Ascending,
    Descending
}
