using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Desktop;

/// <summary>Ordered command batch for one UI sync attempt.</summary>
public sealed record DesktopSyncBatch(IReadOnlyList<DesktopSyncCommand> Commands)
{
    /// <summary>Maximum number of commands processed inside one UnitOfWork.</summary>
    public const int MaxCommands = 50;
}

/// <summary>Per-command response preserving outbox order.</summary>
public sealed record DesktopSyncBatchItemResult(
    Guid CommandId,
    int Status,
    string Outcome,
    string? Title,
    string? Detail);

/// <summary>Batch response returned to the Uno shell.</summary>
public sealed record DesktopSyncBatchResult(IReadOnlyList<DesktopSyncBatchItemResult> Results);

/// <summary>Durable media asset metadata sent by desktop when the file already exists in storage.</summary>
public sealed record DesktopMediaAssetInput(
    Guid Id,
    string StorageKey,
    string Url,
    string FileName,
    string ContentType,
    long SizeBytes,
    MediaKind Kind,
    int? Width,
    int? Height,
    string? VariantsJson,
    string OwnerType,
    Guid? OwnerId);
