using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Infrastructure.Services;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>Compte rendu d'une fusion (cloud + local) côté bureau.</summary>
public sealed record MergeOutcome(
    bool Ok,
    string? Error,
    DesktopMergeResult? Cloud = null,
    SnapshotMergeReport? Local = null,
    DuplicateReview? Review = null);

/// <summary>Compte rendu de vérification d'alignement bureau ↔ cloud.</summary>
public sealed record VerifyReport(
    bool Ok,
    string? Error,
    bool Aligned = false,
    int TablesChecked = 0,
    int Pending = 0,
    IReadOnlyList<VerifyRow>? Differences = null);

/// <summary>
/// One row per table whose counts or last-change times differ; Local and Cloud are row counts, and
/// either time is null when that side gives none.
/// </summary>
public sealed record VerifyRow(string Table, long Local, long Cloud, DateTimeOffset? LocalLastChangedUtc, DateTimeOffset? CloudLastChangedUtc);
