using System.Linq.Expressions;

namespace BusinessPlatform.Application.Common;

/// <summary>Page request: <c>page</c> is 1-based, <c>pageSize</c> ≤ 200.</summary>
public sealed record PageRequest(
    int Page = 1,
    int PageSize = 25,
    string? Search = null,
    string? Filter = null,
    string? Sort = null,
    DateOnly? From = null,
    DateOnly? To = null,
    Guid? ProductId = null,
    Guid? PartyId = null)
{
    public int NormalizedPage => Page < 1 ? 1 : Page;

    /// <summary>
    /// Out-of-range sizes fall back to 25 rather than clamping, so 500 gives 25, not 200.
    /// </summary>
    public int NormalizedSize => PageSize is < 1 or > 200 ? 25 : PageSize;

    /// <summary>
    /// Page 3 with size 25 skips 50 rows.
    /// </summary>
    public int Skip => (NormalizedPage - 1) * NormalizedSize;

    /// <summary>True when <see cref="Filter"/> names <paramref name="name"/> (case-insensitive, trimmed).</summary>
    public bool IsFilter(string name) => string.Equals(Filter?.Trim(), name, StringComparison.OrdinalIgnoreCase);
}

/// <summary>One page of results plus the total row count.</summary>
public sealed record PagedResult<T>(
    IReadOnlyList<T> Items,
    int Total,
    int Page,
    int PageSize)
{
    /// <summary>
    /// A zero page size gives 0 pages instead of dividing by zero; 51 rows at 25 per page give 3.
    /// </summary>
    public int TotalPages => PageSize == 0
        ? 0
        : (int)Math.Ceiling(Total / (double)PageSize);
}

/// <summary>
/// Sortable columns by key: only registered columns can order, and a sort the client names
/// that isn't registered yields null so the caller keeps its default. The raw string never
/// reaches the query. Built as <c>SortMap.For(q.Orders).Add(...)</c>.
/// </summary>
public sealed class SortMap<T>
{
    /// <summary>
    /// Keys match case-insensitively, so "Number" and "number" name the same column.
    /// </summary>
    private readonly Dictionary<string, Func<IQueryable<T>, bool, IOrderedQueryable<T>>> _keys
        = new(StringComparer.OrdinalIgnoreCase);

    public SortMap<T> Add<TKey>(string key, Expression<Func<T, TKey>> selector)
    {
        // A key added twice keeps the later selector.
        _keys[key] = (q, desc) => desc ? q.OrderByDescending(selector) : q.OrderBy(selector);
        return this;
    }

    /// <summary><paramref name="sort"/> is a registered key (prefix <c>-</c> for descending), else null so the caller keeps its default.</summary>
    public IOrderedQueryable<T>? Apply(IQueryable<T> query, string? sort)
    {
        var s = sort?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        // A bare "-" leaves an empty key, which is never registered, so it returns null.
        var desc = s[0] == '-';
        return _keys.TryGetValue(desc ? s[1..] : s, out var apply) ? apply(query, desc) : null;
    }
}

/// <summary>Static entry point so handlers read <c>SortMap.For(q.Orders).Add("number", x =&gt; x.Number)</c>.</summary>
public static class SortMap
{
    /// <summary>
    /// The query argument only lets the compiler infer T; it is not stored.
    /// </summary>
    public static SortMap<T> For<T>(IQueryable<T> _) => new();
}
