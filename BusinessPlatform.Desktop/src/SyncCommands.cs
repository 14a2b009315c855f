using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Desktop.Sync;
using BusinessPlatform.Domain.Entities;

namespace BusinessPlatform.Desktop;

/// <summary>
/// Names the business a sync command acts on.
/// </summary>
public sealed record BusinessInput(Guid BusinessId);
/// <summary>Apply a won resolution's data effect (plus its preview's local settings) to the new
/// database. DeviceIsMain defaults to true: the main computer is the authority, so a fresh move
/// normally applies Example A (everything pushed up).</summary>
public sealed record MergeInput(Guid BusinessId, DesktopMergeMode Mode = DesktopMergeMode.DeviceWins,
    bool DeviceIsMain = true);
/// <summary>
/// Carries one decision per duplicate record for the given business; the list may be empty.
/// </summary>
public sealed record ResolveDuplicatesInput(Guid BusinessId, IReadOnlyList<DuplicateDecision> Decisions);
