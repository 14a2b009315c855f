using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Marketing;

/// <summary>Per-user Learning tracker: load a user's saved items, save the
/// edited list back (full sync), and see one team's combined view grouped by
/// user. Anyone may read/write their own rows; only Owner/Manager may read a
/// team.</summary>
public interface ILearningService
{
    /// <summary>The caller's own items, oldest first (the client reverses for
    /// display). Empty until they save.</summary>
    Task<IReadOnlyList<LearningItemDto>> MineAsync(CancellationToken ct);

    /// <summary>Replace the caller's item set with <paramref name="input"/>'s
    /// (full sync, matching the egg client's whole-array model).</summary>
    Task<Result> SaveAsync(SaveLearningInput input, CancellationToken ct);

    /// <summary>Owner/Manager view: every user in the tenant (with or without
    /// items) with their saved items, sorted alphabetically; users with no
    /// items have an empty list so the team count covers all staff.</summary>
    Task<IReadOnlyList<TeamLearningDto>> TeamAsync(CancellationToken ct);
}

/// <summary>
/// Caps for the Learning tracker. One save carries at most 300 items and a user holds at most 2000,
/// so a full-sync save can never exceed either.
/// </summary>
public static class LearningLimits
{
    /// <summary>Most items one save may carry.</summary>
    public const int MaxItemsPerSave = 300;

    /// <summary>Most items one user may hold.</summary>
    public const int MaxItemsPerUser = 2000;
}
