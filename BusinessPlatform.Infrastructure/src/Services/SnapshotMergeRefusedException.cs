/*
 * Signals a refused snapshot merge, exposing the unmatched conflicts passed in alongside the
 * message.
 */
namespace BusinessPlatform.Infrastructure.Services;

public sealed class SnapshotMergeRefusedException(
    string message,
    IReadOnlyList<SnapshotMergeConflict> unmatched) : BusinessSnapshotException(message)
{
    public IReadOnlyList<SnapshotMergeConflict> Unmatched { get; } = unmatched;
}
