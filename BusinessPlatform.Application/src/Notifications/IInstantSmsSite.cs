namespace BusinessPlatform.Application.Notifications;

/// <summary>Whether <b>sites owned by a business</b> may send instant SMS — the platform's own switch over the store-facing batch
/// rule (<c>IInstantSmsService</c>), which the store switches but cannot turn on: a site's own POST body changes its rule, and the
/// switch must be what <b>arms</b> the otherwise-automatic nightly batch — so a fresh business's first midnight says nothing.</summary>
public interface IInstantSmsSite
{
    /// <summary>Whether <paramref name="businessId"/>'s sites send instant SMS. <b>Not tenant-scoped</b> (it reads another tenant's
    /// site rows) and not a filter, so <b>absent = not sent</b> — nobody receives a message the platform hasn't armed.</summary>
    Task<bool> SendsForAsync(Guid businessId, CancellationToken ct);
}
