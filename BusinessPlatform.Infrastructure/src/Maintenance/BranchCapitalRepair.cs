using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Capital;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Infrastructure.Maintenance;

/// <summary>
/// ONE-OFF repair pass, per tenant:
///
///   1. RE-POST cancelled owner top-ups that have no live re-post yet. Each one gets a fresh capital number,
///      a Note stamped with the original number, its amount added back to the account, and the journal
///      pair it should have had.
///
///   2. BACKFILL journal entries that carry no <c>BranchId</c>. The lines say which branch the entry
///      belongs to: every branch account's <c>LedgerAccountId</c> is branch-scoped.
/// </summary>
public static class BranchCapitalRepair
{
    /// <summary>Stamped onto a re-posted top-up's Note. <see cref="RepairOneAsync" />'s re-run guard is
    /// "is this row's OWN number stamped on a live row?".</summary>
    public static string RepostMarker(string number) => $"(re-posted {number})";

    public static async Task<IReadOnlyList<Report>> RunAsync(IServiceProvider root, bool apply, TextWriter log, CancellationToken ct = default)
    {
        // The business list is read in its own short scope, before any tenant override applies.
        List<(Guid Id, string Name)> businesses;
        using (var scope = root.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            businesses = (await db.Businesses.AsNoTracking().OrderBy(b => b.Name)
                .Select(b => new { b.Id, b.Name }).ToListAsync(ct))
                .Select(b => (b.Id, b.Name)).ToList();
        }

        log.WriteLine($"Branch/capital repair — {(apply ? "APPLY" : "DRY RUN (nothing is written)")} — {businesses.Count} business(es)");
        var reports = new List<Report>();

        foreach (var (id, name) in businesses)
        {
            Report report;
            try
            {
                // The tenant override and a fresh scope per business keep each business's
                // DbContext and query filters separate from the others.
                using var _ = TenantOverride.Begin(id);
                using var biz = root.CreateScope();
                var bizDb = biz.ServiceProvider.GetRequiredService<AppDbContext>();

                // One transaction per business: a failure rolls back THIS business's changes while the
                // rest still commit.
                var result = await bizDb.InTransactionAsync(
                    t => RepairOneAsync(biz.ServiceProvider, bizDb, id, name, apply, t), ct);
                // A failed Result and a thrown exception both become a zero-count report carrying
                // the error, so one business never stops the loop.
                report = result.IsSuccess ? result.Value : new Report(id, name, 0, 0, 0, result.Error.Message);
            }
            catch (Exception ex)
            {
                report = new Report(id, name, 0, 0, 0, ex.GetBaseException().Message);
            }

            reports.Add(report);
            if (report.Error is not null)
                log.WriteLine($"  ✗ {name}: {report.Error}");
            else if (report.TopUpsReposted + report.VouchersStamped > 0)
                log.WriteLine($"  • {name} ({id}): top-ups re-posted {report.TopUpsReposted} (৳{report.TopUpAmount:N2}) · vouchers given their branch {report.VouchersStamped}");
        }

        log.WriteLine($"TOTAL  top-ups re-posted {reports.Sum(r => r.TopUpsReposted)} (৳{reports.Sum(r => r.TopUpAmount):N2}) · vouchers stamped {reports.Sum(r => r.VouchersStamped)} · errors {reports.Count(r => r.Error is not null)}");
        return reports;
    }

    internal static async Task<Result<Report>> RepairOneAsync(
        IServiceProvider sp, AppDbContext db, Guid businessId, string name, bool apply, CancellationToken ct)
    {
        // ---------------------------------------- 1. cancelled top-ups that were never re-posted
        var entries = await db.OwnerEquityEntries.AsNoTracking()
            .Where(e => e.Direction == OwnerEquityDirection.In
                        && e.Note != null
                        && e.Note.StartsWith("Owner top-up — "))
            .Select(e => new { e.Id, e.Number, e.Date, e.Amount, e.FinancialAccountId, e.Note, e.CancelledAtUtc })
            .ToListAsync(ct);

        // A cancelled top-up counts as not yet re-posted only while no live row's Note ends with
        // its own marker. A cancelled re-post is never a candidate itself; its original is
        // re-posted again instead, so the capital is added back only once.
        var declined = entries
            .Where(e => e.CancelledAtUtc is not null
                        && !e.Note.Contains(" (re-posted ")
                        && !entries.Any(o => o.CancelledAtUtc is null && o.Note.EndsWith(RepostMarker(e.Number))))
            .ToList();

        var topUpsReposted = 0;
        var topUpAmount = 0m;
        foreach (var e in declined)
        {
            topUpsReposted++;
            topUpAmount += e.Amount;
            // A dry run still counts every candidate and its amount, so the report matches what an
            // apply would do.
            if (!apply) continue;

            // IgnoreQueryFilters lifts the tenant filter, so the BusinessId match is what keeps
            // the lookup inside this business. FirstAsync throws if the account is gone, and the
            // per-business catch turns that into an error row.
            var account = await db.FinancialAccounts.IgnoreQueryFilters().FirstAsync(a => a.Id == e.FinancialAccountId && a.BusinessId == businessId, ct);

            var ensured = await sp.GetRequiredService<IBranchAccess>().PostThroughAccountAsync(account.Id, ct);
            if (ensured.IsFailure) return ensured.Error;

            var numbering = sp.GetRequiredService<INumberingService>();
            var journal = sp.GetRequiredService<IJournalService>();
            // The Note is cut to 200 characters before the marker is added. The full original
            // number always survives at the end, so the re-run guard still finds it.
            var note = e.Note.Length > 200 ? e.Note[..200] : e.Note;

            var entry = new OwnerEquityEntry
            {
                Number = await numbering.NextAsync("CAP", e.Date, ct),
                Direction = OwnerEquityDirection.In,
                Date = e.Date,
                Amount = e.Amount,
                FinancialAccountId = account.Id,
                Note = $"{note} {RepostMarker(e.Number)}",
            };
            db.OwnerEquityEntries.Add(entry);
            // The balance change is only tracked here and is written by the SaveChangesAsync
            // below, together with the new entry.
            account.CurrentBalance += e.Amount;

            var capital = await journal.EnsureAccountByCodeAsync("3000", "Owner's Capital",
                AccountType.Equity, NormalBalance.Credit, ControlAccountType.OwnerCapital, ct);

            // The description falls back to the short form once the combined text passes 256
            // characters. For example, a 240-character Note plus " (CAP-0001)" comes to 251 and is
            // kept, while a 250-character Note is not.
            var posted = await journal.PostAsync(
                date: e.Date, source: JournalSource.Auto, sourceType: null, sourceId: entry.Id,
                memo: $"{entry.Note} ({entry.Number})".Length > 256 ? $"Owner equity {entry.Number}" : $"{entry.Note} ({entry.Number})",
                lines:
                [
                    new JournalLineInput(account.LedgerAccountId, Debit: e.Amount, Credit: 0, Memo: "Owner capital in"),
                    new JournalLineInput(capital, Debit: 0, Credit: e.Amount, Memo: "Owner's capital"),
                ], ct: ct);
            // Returning a failure here skips SaveChangesAsync. The business's transaction then
            // rolls back any top-ups already saved earlier in this loop.
            if (posted.IsFailure) return posted.Error;

            await db.SaveChangesAsync(ct);
        }

        // ---------------------------------------- 2. backfill orphan journal lines via the account -> branch map
        var branchAccounts = await db.FinancialAccounts.IgnoreQueryFilters().AsNoTracking()
            .Where(a => a.BusinessId == businessId && a.BranchId != null)
            .Select(a => new { a.LedgerAccountId, a.BranchId })
            .ToListAsync(ct);

        var vouchersStamped = 0;
        if (branchAccounts.Count > 0)
        {
            // This join is not filtered by business, so tenant scoping rests on the query filters
            // of the tenant override. Lines whose account is not a financial account produce no
            // pair.
            var pairs = await db.JournalEntries.AsNoTracking().Where(je => je.BranchId == null)
                .Join(db.JournalLines.AsNoTracking(), je => je.Id, jl => jl.JournalEntryId, (je, jl) => new { je, jl })
                .Join(db.FinancialAccounts.AsNoTracking(), h => h.jl.AccountId, fa => fa.LedgerAccountId, (h, fa) => new { h.je.Id, fa.BranchId })
                .ToListAsync(ct);

            // An entry touching two different branch accounts (a transfer) is ambiguous and left alone.
            var plan = pairs.GroupBy(c => c.Id)
                .Where(g => g.All(x => x.BranchId.HasValue) && g.Select(x => x.BranchId).Distinct().Count() == 1)
                .ToDictionary(g => g.Key, g => g.First().BranchId!.Value);

            // The count covers entries planned, not rows updated. Under apply the update may touch
            // fewer rows if some gained a branch in the meantime.
            vouchersStamped = plan.Count;
            if (apply && plan.Count > 0)
            {
                // Grouping by branch issues one bulk UPDATE per branch instead of one per entry.
                // ExecuteUpdateAsync bypasses the change tracker and runs inside the same
                // transaction.
                foreach (var group in plan.GroupBy(kv => kv.Value))
                {
                    var ids = group.Select(kv => kv.Key).ToList();
                    // Only rows still null: a journal legitimately re-posted *into* a branch already holds a value.
                    await db.JournalEntries.Where(j => ids.Contains(j.Id) && j.BranchId == null)
                        .ExecuteUpdateAsync(u => u.SetProperty(j => j.BranchId, group.Key), ct);
                }
            }
        }

        return Result.Success(new Report(businessId, name, topUpsReposted, topUpAmount, vouchersStamped, null));
    }

    /// <param name="Error">Set when the business could not be processed — the rest of the run is unaffected.</param>
    public sealed record Report(Guid BusinessId, string Name, int TopUpsReposted, decimal TopUpAmount, int VouchersStamped, string? Error);
}
