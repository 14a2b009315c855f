namespace BusinessPlatform.Application.Search;

/// <summary>The global search across the chosen sections.</summary>
public interface ISearchService
{
    /// <summary>
    /// Searches only the sections the caller selects.
    /// </summary>
    Task<GlobalSearchResult> SearchAsync(string query, SearchSections sections, CancellationToken ct);
}
