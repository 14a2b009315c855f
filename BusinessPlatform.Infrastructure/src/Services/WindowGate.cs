using BusinessPlatform.Application.Common;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The change-window veto for an operation on a record.
/// </summary>
public static class WindowGate
{
    /// <summary>
    /// The reason an edit to the <paramref name="record"/> row is refused, or <c>null</c> when it may
    /// proceed.
    /// </summary>
    public static async Task<string?> RefusalAsync(
        AppDbContext db, string record, Guid id, string action, CancellationToken ct) =>
        (await ChangeWindow.CheckRecordAsync(db, record, id, action, ct))?.Message;
}
