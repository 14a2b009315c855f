namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// A desktop intent drained from the local outbox. We reuse the existing
/// HTTP endpoints server-side so WAF, auth, tenancy and validation stay in
/// one place — no parallel handlers to drift.
/// </summary>
public sealed record DesktopSyncCommand(
    Guid CommandId,
    Guid BusinessId,
    string Method,
    string Path,
    string? Query,
    string? Body,
    string? ContentType,
    // The desktop client cannot know which BusinessId/PlatformId it
    // resolved on the offline device. The server fills these back in
    // from the `ids` map so the replayed request lands in the right
    // tenant scope.
    Dictionary<string, Guid[]> Ids,
    DateTimeOffset CapturedAtUtc,
    Dictionary<string, string[]>? Numbers = null,
    Guid? ActorUserId = null);
