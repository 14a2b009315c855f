namespace BusinessPlatform.Application.Marketing;

/// <summary>One account's CLOSED, account-wide totals, straight off its
/// closeout snapshots.</summary>
public interface IAccountRecordSummary
{
    /// <summary>
    /// Keyed by the owner user id; reads closed snapshots only, so live activity since the last
    /// closeout is not included.
    /// </summary>
    Task<AccountRecordSummaryDto> GetAsync(Guid ownerUserId, CancellationToken ct);
}
