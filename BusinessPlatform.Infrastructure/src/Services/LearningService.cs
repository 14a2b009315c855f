using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The Learning tracker. Rows are keyed to the Aegis account (no tenant), so progress follows the
/// caller across businesses; the team view lists the current business's members.
/// A save upserts the items it carries: a null Completed or PositionSeconds leaves that value as
/// it is, and items the save does not carry stay (the per-user cap is above the per-save cap).
/// </summary>
public sealed class LearningService(AppDbContext db, ICurrentUser user) : ILearningService
{
    /// <summary>Matches the learning_progress.ItemKey column.</summary>
    private const int MaxKeyLength = 120;

    public async Task<IReadOnlyList<LearningItemDto>> MineAsync(CancellationToken ct) =>
        await db.LearningProgress.AsNoTracking()
            .Where(p => p.AegisUserId == user.UserId)
            .OrderBy(p => p.UpdatedAtUtc).ThenBy(p => p.ItemKey)
            .Select(p => new LearningItemDto(p.ItemKey, p.CompletedAtUtc != null, p.PositionSeconds, p.UpdatedAtUtc))
            .ToListAsync(ct);

    public async Task<Result> SaveAsync(SaveLearningInput input, CancellationToken ct)
    {
        var items = input.Items ?? [];
        if (items.Count > LearningLimits.MaxItemsPerSave)
            return Result.Failure(Error.Validation($"One save can carry at most {LearningLimits.MaxItemsPerSave} items."));
        if (items.Any(i => string.IsNullOrWhiteSpace(i.ItemKey) || i.ItemKey.Trim().Length > MaxKeyLength))
            return Result.Failure(Error.Validation($"Every item needs a key of at most {MaxKeyLength} characters."));

        // The last entry for a key wins when a save repeats it.
        var byKey = items.GroupBy(i => i.ItemKey.Trim(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
        var keys = byKey.Keys.ToList();
        var rows = await db.LearningProgress
            .Where(p => p.AegisUserId == user.UserId && keys.Contains(p.ItemKey))
            .ToDictionaryAsync(p => p.ItemKey, StringComparer.Ordinal, ct);

        var held = await db.LearningProgress.CountAsync(p => p.AegisUserId == user.UserId, ct);
        if (held + byKey.Count - rows.Count > LearningLimits.MaxItemsPerUser)
            return Result.Failure(Error.Validation($"A user can hold at most {LearningLimits.MaxItemsPerUser} learning items."));

        var now = DateTimeOffset.UtcNow;
        foreach (var (key, item) in byKey)
        {
            if (!rows.TryGetValue(key, out var row))
            {
                row = new LearningProgress { AegisUserId = user.UserId, ItemKey = key };
                db.LearningProgress.Add(row);
            }
            // A completed item keeps its first completion time.
            if (item.Completed is { } done)
                row.CompletedAtUtc = done ? row.CompletedAtUtc ?? now : null;
            if (item.PositionSeconds is { } at)
                row.PositionSeconds = Math.Max(0, at);
            row.UpdatedAtUtc = now;
        }
        await db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<IReadOnlyList<TeamLearningDto>> TeamAsync(CancellationToken ct)
    {
        // The tenant filter keeps both lists to the current business.
        var members = await db.BusinessMembers.AsNoTracking()
            .Where(m => m.IsActive)
            .Select(m => m.AegisUserId)
            .Distinct()
            .ToListAsync(ct);
        var names = await db.Employees.AsNoTracking()
            .Where(e => e.AegisUserId != null && members.Contains(e.AegisUserId.Value))
            .Select(e => new { Id = e.AegisUserId!.Value, e.FullName })
            .ToListAsync(ct);
        var stats = await db.LearningProgress.AsNoTracking()
            .Where(p => members.Contains(p.AegisUserId))
            .GroupBy(p => p.AegisUserId)
            .Select(g => new { Id = g.Key, Completed = g.Count(p => p.CompletedAtUtc != null), Last = g.Max(p => p.UpdatedAtUtc) })
            .ToDictionaryAsync(x => x.Id, ct);

        // Alphabetical by the member's staff name; members without a staff record come last.
        var nameOf = names.GroupBy(n => n.Id).ToDictionary(g => g.Key, g => g.Min(n => n.FullName));
        return members
            .OrderBy(id => nameOf.ContainsKey(id) ? 0 : 1)
            .ThenBy(id => nameOf.GetValueOrDefault(id), StringComparer.OrdinalIgnoreCase)
            .ThenBy(id => id)
            .Select(id => stats.TryGetValue(id, out var s)
                ? new TeamLearningDto(id, s.Completed, s.Last)
                : new TeamLearningDto(id, 0, default))
            .ToList();
    }
}
