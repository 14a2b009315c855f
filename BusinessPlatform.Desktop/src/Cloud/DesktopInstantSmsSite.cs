using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Desktop.Licensing;
using BusinessPlatform.Desktop.Sync;

namespace BusinessPlatform.Desktop.Cloud;

/// <summary>
/// Answers the one question the "SMS on save" setting asks ("does a save made here get a text?"). A PC
/// that is a hub client sends none; a company linked to Cloud sync under a subscription licence sends
/// none from here; everything else does.
/// </summary>
public sealed class DesktopInstantSmsSite : IInstantSmsSite
{
    private readonly DesktopLicenseManager _licenses;
    private readonly DesktopSyncState _sync;

    public DesktopInstantSmsSite(DesktopLicenseManager licenses, DesktopSyncState sync)
    {
        _licenses = licenses;
        _sync = sync;
    }

    public Task<bool> SendsForAsync(Guid businessId, CancellationToken ct)
        => Task.FromResult(Decide(
            _licenses.Current.Claims?.Kind,
            _sync.IsLinked(businessId),
            _sync.HubSeriesFor(businessId) is not null));

    /// <summary>
    /// A hub client never sends; otherwise only a Cloud-linked company on a subscription licence is
    /// held back. Unlinked, or a missing licence kind, sends.
    /// </summary>
    public static bool Decide(string? licenceKind, bool cloudLinked, bool hubClient)
        => !hubClient && (!cloudLinked || licenceKind != "subscription");
}
