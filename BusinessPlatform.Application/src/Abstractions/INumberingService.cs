namespace BusinessPlatform.Application.Abstractions;

public interface INumberingService
{
    /// <summary>
    /// Uses the default series for docType. The date is passed to the numbering logic.
    /// </summary>
    Task<string> NextAsync(string docType, DateOnly date, CancellationToken ct);

    /// <summary>Issue the next number from an explicit series (e.g. a per-branch
    /// invoice series "downtown").</summary>
    Task<string> NextAsync(string docType, DateOnly date, string series, CancellationToken ct);
}
