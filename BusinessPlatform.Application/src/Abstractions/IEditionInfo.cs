namespace BusinessPlatform.Application.Abstractions;

/// <summary>What this deployment is — so a screen doesn't ask a question the answer of which is known.</summary>
public interface IEditionInfo
{
    /// <summary>
    /// Lets a screen branch on the deployment instead of asking for an answer already known.
    /// </summary>
    bool IsDesktop { get; }

    /// <summary>The software's default document series, or <c>null</c> when there is none.</summary>
    string? DocumentSeries { get; }

    /// <summary>
    /// This tenant's default series — by default the software-wide <see cref="DocumentSeries"/>.
    /// </summary>
    string? DocumentSeriesFor(Guid businessId) => DocumentSeries;
}

/// <summary>
/// The cloud edition's answer — not a desktop, and no software-wide default series.
/// </summary>
public sealed class CloudEdition : IEditionInfo
{
    public bool IsDesktop => false;
    /// <summary>
    /// Null means no software-wide default, so DocumentSeriesFor also yields null unless an
    /// implementation overrides it.
    /// </summary>
    public string? DocumentSeries => null;
}
