/*
 * Immutable records that carry desktop sync state: a business's cloud link with its failure count
 * and next retry time, the signed-in cloud account, and commands that are either pending with an
 * attempt count or parked with their error.
 */
using BusinessPlatform.Application.Desktop;

namespace BusinessPlatform.Desktop.Sync;

public sealed record CloudLink(
    Guid BusinessId,
    Guid CloudUserId,
    string State,
    DateTimeOffset LinkedAtUtc,
    DateTimeOffset? LastSyncAtUtc,
    string? LastError,
    int ConsecutiveFailures,
    DateTimeOffset? NextAttemptAtUtc,
    string Mode = "exclusive",
    string? PullCursor = null,
    DateTimeOffset? LastPullAtUtc = null,
    Guid? MergeId = null)
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so the default "exclusive" or any other
    /// spelling such as "Shared" counts as not shared.
    /// </summary>
    public bool IsShared => Mode == "shared";
}

public sealed record CloudAccount(
    string CloudUrl,
    Guid UserId,
    string Email,
    string DisplayName,
    string? ProtectedRefreshToken);

public sealed record PendingCommand(DesktopSyncCommand Command, int Attempts, string Summary);

public sealed record ParkedCommand(
    Guid CommandId,
    Guid BusinessId,
    string? Method,
    string? Path,
    string Error,
    DateTimeOffset CapturedAtUtc,
    DateTimeOffset? ParkedAtUtc,
    int Attempts,
    bool TooLarge = false);
