using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Planning;

/// <summary>
/// The per-split (branch × month) profit target and the plan-vs-actual it's measured against. A period-shaped plan:
/// the actual (<see cref="BusinessPlatform.Application.Reporting.IProfitLossReport"/>) is computed from the same anchors, by construction.
/// </summary>
public interface IProfitPlanService
{
    /// <summary>The plan card for an <i>anchored</i> month + branch split (<paramref name="branchId"/> null = the store's own split,
    /// non-null = the sub-split): target, entered at, actual gross profit, delta, and the counter SKUs this split is responsible
    /// for. <b><paramref name="month"/> must be a real calendar anchor</b> (year × month only, normalized to the 1st): a same-month
    /// ALT would otherwise surface the period-CLOSE 17-child copy, and <c>plan.T</c> would show an ALT's target for an anchor
    /// no post-close editor could ever reach — unsettable ghost state the HTTP surface can make concrete.</summary>
    Task<Result<ProfitPlanDto>> GetAsync(DateOnly month, Guid? branchId, CancellationToken ct);

    /// <summary>Upsert this month+split's target (superseding close inserts a new <c>EnteredAt</c> row). A negative amount and an
    /// out-of-range month are both refused — a closing month's own plan is never a write here: created by the month close's
    /// inheritance chain, amendable only via the period-amendment lane; supersede sets a split's row back to its
    /// <b>effective target</b>, never to blank (append-only), so <c>A = T</c> holds by construction on every split. The threshold
    /// guard rides whatever this method writes (this MONTH-1 or the <c>ApplyProfitThreshold</c> cascade).</summary>
    Task<Result<ProfitTargetDto>> SaveAsync(DateOnly month, Guid? branchId, SaveProfitTarget input, CancellationToken ct);

    /// <summary>Supersede this month+split's target — a new append (so the history row still exists), blanking the amount so the
    /// report reads latest-superseded-row-wins <c>T = null</c> (DoD: "delete supersedes rather than overwrites" for every Module 9 plan
    /// built on this pattern). Only on an <b>anchored split-shaped</b> month (<c>StateOfPeriod = Created</c>) — the OPEN
    /// artifact IS current's own row (<c>EnteredAt = O</c>), so superseding it would write a post-close <c>EnteredAt = T &gt; C</c> row:
    /// typed, append-only, and §3.1-correct, but it would deposit "create a JAN-2026 target" state on the post-close control surface.
    /// Removing the figure is a forward amendment (typing a smaller non-negative amount lowers the effective target). Not found if no
    /// anchored plan exists for this arguments, by design: the control must answer whether an editable plan exists.</summary>
    Task<Result> DeleteAsync(DateOnly month, Guid? branchId, CancellationToken ct);
}
