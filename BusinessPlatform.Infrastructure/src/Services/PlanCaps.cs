using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Shared per-plan location caps — the one place that asks "how many branches/counters/warehouses is this
/// workspace's plan entitled to, and how many does it already have?".
/// Read-only and pure (no save) — safe to run inside any command.
/// </summary>
internal static class PlanCaps
{
    public enum Kind { Branch, Counter, Warehouse }

    /// <summary>
    /// Null when the workspace is within its plan; a Forbidden <see cref="Error"/> (with a descriptive,
    /// upgrade-nudging message) when adding <paramref name="adding"/> more would exceed the plan's cap.
    /// Counts only <i>active</i> rows: deactivating a location frees its slot; activating one consumes one.
    /// </summary>
    public static async Task<Error?> CheckAsync(
        AppDbContext db, IEntitlementService entitlements, Guid userId, Kind kind, int adding, CancellationToken ct)
    {
        var e = await entitlements.GetForUserAsync(userId, ct);
        // Only active rows are counted. Warehouses whose AddressLine starts with "[SR:" are never
        // counted, so they take no slot. Any kind other than Branch or Counter falls into the
        // warehouse arm.
        var (maxAllowed, current, label) = kind switch
        {
            Kind.Branch    => (e.MaxBranches,    await db.Branches.CountAsync(b => b.IsActive, ct),  "branch"),
            Kind.Counter   => (e.MaxCounters,    await db.Counters.CountAsync(c => c.IsActive, ct),  "counter"),
            _              => (e.MaxWarehouses,  await db.Warehouses.CountAsync(w => w.IsActive && !(w.AddressLine != null && w.AddressLine.StartsWith("[SR:")), ct), "warehouse"),
        };

        // The check is on the total after adding. With a cap of 3 and 2 active, adding 1 passes (3
        // <= 3) but adding 2 fails. With adding 0 it fails only when the workspace is already over
        // the cap.
        if (current + adding <= maxAllowed) return null;

        var planName = string.IsNullOrWhiteSpace(e.PlanName) ? "Your plan" : $"Your {e.PlanName} plan";
        // The label is singular only when the cap is exactly 1. Otherwise branch takes "es" and
        // the others take "s", e.g. "3 branches" or "2 counters".
        return Error.Forbidden(
            $"{planName} allows {maxAllowed} {label}{(maxAllowed == 1 ? "" : kind == Kind.Branch ? "es" : "s")} per business. "
          + "Upgrade your plan, or deactivate one you no longer use, to add another.", null);
    }
}
