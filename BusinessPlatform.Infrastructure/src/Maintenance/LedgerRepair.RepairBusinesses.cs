/*
 * Lists every business by name in a short-lived scope, then repairs each one in turn. Each repair
 * runs under a tenant override for that business, with a new service scope and RepairOneAsync
 * inside a UnitOfWork transaction. A business that fails becomes a failed report instead of
 * stopping the loop. Reports are printed as they finish, summed into one totals line, and
 * returned.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Infrastructure.Maintenance;

/// <summary>
/// Repairs each business' ledger data one business at a time. Each business
/// runs inside its own tenant override and its own transaction.
/// </summary>
public static partial class LedgerRepair
{
    /// <param name="apply"><c>false</c> is a dry run.</param>
    public static async Task<IReadOnlyList<BusinessReport>> RepairBusinessesAsync(
        IServiceProvider root, bool apply, CancellationToken ct, TextWriter log)
    {
        // The query projects to an anonymous type because tuple literals cannot appear in
        // expression trees; the tuples are built in memory afterwards.
        List<(Guid Id, string Name)> businesses;
        using (var scope = root.CreateScope())
        {
            // Read-only discovery through the admin path — nothing of a
            // specific tenant — so no override is open yet.
            businesses = (await scope.ServiceProvider.GetRequiredService<AppDbContext>()
                .Businesses.AsNoTracking().OrderBy(b => b.Name)
                .Select(b => new { b.Id, b.Name })
                .ToListAsync(ct))
                .Select(b => (b.Id, b.Name))
                .ToList();
        }

        log.WriteLine($"Ledger repair — {(apply ? "APPLY" : "DRY RUN (nothing is written)")} — {businesses.Count} business(es)");
        // One repair per business, strictly sequential: every business' work is
        // wrapped in its own tenant override.
        var done = new List<BusinessReport>();
        foreach (var (id, name) in businesses)
        {
            BusinessReport report;
            try
            {
                // The override opens before the scope and closes after it, so db and journal are
                // resolved while this business' override is open.
                using (TenantOverride.Begin(id))
                using (var scope = root.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                    var journal = scope.ServiceProvider.GetRequiredService<IJournalService>();
                    var outcome = await UnitOfWork.InTransactionAsync(db,
                        c => RepairOneAsync(db, id, name, apply, journal, c), ct);
                    // A failed outcome becomes a failed report carrying the outcome's error
                    // message.
                    report = outcome.IsSuccess ? outcome.Value! : Failed(id, name, outcome.Error!.Message);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught per business and reduced to the innermost message, so the
                // next business still runs.
                report = Failed(id, name, ex.GetBaseException().Message);
            }
            done.Add(report);
            Print(log, report);
        }

        log.WriteLine();
        // Each total adds up every report, failed ones included; for example, reports capping 3
        // and 0 purchases give 3.
        log.WriteLine(
            $"TOTAL  purchases capped {done.Sum(r => r.PurchasesCapped)} (৳{done.Sum(r => r.PurchaseCapAmount):N2}) · " +
            $"payments allocated {done.Sum(r => r.PaymentsAllocated)} (৳{done.Sum(r => r.AmountAllocated):N2} over {done.Sum(r => r.DocumentsSettled)} docs) · " +
            $"statuses fixed {done.Sum(r => r.StatusesFixed)} · opening journals {done.Sum(r => r.OpeningJournals)} (৳{done.Sum(r => r.OpeningAmount):N2}) · " +
            $"party mismatches {done.Sum(r => r.PartyMismatches)} · over-settled invoices {done.Sum(r => r.OverSettledInvoices)} · " +
            $"stock key mismatches {done.Sum(r => r.StockKeyMismatches)} · orphan movements {done.Sum(r => r.OrphanMovements)} · implausible count gains {done.Count(GainsImplausible)} · " +
            $"money-account mismatches {done.Sum(r => r.MoneyAccountMismatches)} · errors {done.Count(r => r.Error is not null)}");
        // Reports keep the name order from discovery.
        return done;
    }
}
