using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// <para><b>Who may set a customer's credit limit, and who may only lower it?</b></para>
///
/// <para><b>Raising is what needs a person.</b> Lowering a limit to a smaller amount never
/// does. Setting a limit where there was none, moving it to a larger amount, or removing it
/// altogether all count as a raise: a customer with no limit has unbounded room.</para>
///
/// <para><b>Who</b>: the owner, who always may; then anyone holding
/// <c>Sales.CreditOverride</c>. Saying a customer may owe more money is a judgement call
/// somebody has to name, not a courtesy every seller gets.</para>
/// </summary>
internal static class CreditLimitRights
{
    public const string RefusalMessage =
        "Only the owner or someone with credit-limit rights can set or raise a customer's credit limit.";

    /// <summary>The room a limit leaves. Half a cent or less counts as no limit at all, and no
    /// limit leaves unbounded room.</summary>
    private static decimal Room(decimal? v) => v is > 0.005m ? v.Value : decimal.MaxValue;

    /// <summary>True when the limit would go up — set where there was none, moved to a larger
    /// amount, or removed altogether.</summary>
    public static bool IsRaise(decimal? old, decimal? @new)
    {
        // A missing limit, zero, a negative or anything up to half a cent all become
        // decimal.MaxValue, so 0.004 counts as no limit.
        decimal a = Room(old), b = Room(@new);
        // With a real old limit, only a larger room is a raise: 500 to 800 is, 500 to 300 is not,
        // and 500 to null becomes MaxValue, so it is.
        if (old is > 0.005m) return b > a;
        // With no real old limit, only setting a real one needs rights; clearing a limit that was
        // never there changes nothing.
        return @new is > 0.005m;
    }

    public static async Task<bool> CanSetAsync(AppDbContext db, ICurrentUser user,
        Application.Abstractions.IUserPermissions permissions, CancellationToken ct)
    {
        // When the current business row isn't found this yields Guid.Empty, so the owner check
        // fails and the permission decides.
        Guid owner = await db.Businesses.AsNoTracking()
            .Where(b => b.Id == db.CurrentBusinessId).Select(b => b.OwnerUserId).FirstOrDefaultAsync(ct);
        // The owner passes before any permission lookup, so the owner never needs
        // Sales.CreditOverride granted.
        if (user.UserId == owner) return true;
        return await permissions.HasAsync("Sales.CreditOverride", ct);
    }

    public static readonly IReadOnlyDictionary<string, object?> RefusalData =
        new Dictionary<string, object?> { ["code"] = "credit_limit.raise" };
}
