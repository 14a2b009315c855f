/*
 * Supports the dashboard's staff watch lists and per-user cash drawer gaps through small scope
 * objects that carry state between query steps. PartyNameScope's parties must be filled, for
 * instance from LoadPartyNamesAsync, before its conversion methods run, or every name falls back
 * to a dash. DrawerGapScope loads cash counts in a date range, keeps those whose difference is not
 * negligible, and totals shortages and overages per user. It uses DrawerHolderScope to decide
 * which user each drawer's gap belongs to.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    private sealed partial class PartyNameScope
    {
        /// <summary>
        /// Ids sent to the database by LoadPartyNamesAsync; an empty list matches no parties.
        /// </summary>
        internal List<Guid> partyIds = [];

        /// <summary>
        /// Lookup read by PartyName; LoadPartyNamesAsync returns a dictionary but does not assign
        /// it here.
        /// </summary>
        internal Dictionary<Guid, string> parties = [];

        internal Task<Dictionary<Guid, string>> LoadPartyNamesAsync(AppDbContext db, CancellationToken cc)
        {
            return db.PartiesForDocuments.AsNoTracking().Where((BusinessPlatform.Domain.Parties.Party p) => partyIds.Contains(p.Id)).Select((BusinessPlatform.Domain.Parties.Party p) => new
            {
                p.Id,
                p.Name
            }).ToDictionaryAsync(p => p.Id, p => p.Name, cc);
        }

        /// <summary>
        /// Unknown or unloaded ids show as a dash instead of throwing.
        /// </summary>
        internal string PartyName(Guid id)
        {
            return parties.GetValueOrDefault(id, "—");
        }

        /// <summary>
        /// Only this conversion keeps the row's Total; ToWatchDoc and ToOtherWatchDoc pass null in
        /// its place.
        /// </summary>
        internal StaffWatchDoc ToWatchDocWithTotal(DashboardDocumentRow x)
        {
            return new StaffWatchDoc(x.Id, x.Number, x.Date, PartyName(x.PartyId), x.Amount, x.Total);
        }

        internal StaffWatchDoc ToWatchDoc(DashboardDocumentRow x)
        {
            return new StaffWatchDoc(x.Id, x.Number, x.Date, PartyName(x.PartyId), x.Amount, null);
        }

        internal StaffWatchDoc ToOtherWatchDoc(DashboardDocumentRow x)
        {
            return new StaffWatchDoc(x.Id, x.Number, x.Date, PartyName(x.PartyId), x.Amount, null);
        }
    }

    private sealed class DrawerGapScope
    {
        /// <summary>
        /// Both date bounds are inclusive; the branch filter comes from service._branch, where null
        /// means every branch.
        /// </summary>
        public DateOnly from;

        public DateOnly to;

        public DashboardService service;

        internal async Task<List<UserDrawer>> LoadUserDrawersAsync(AppDbContext db, CancellationToken c)
        {
            var scope = new DrawerHolderScope();
            scope.parent = this;
            scope.db = db;
            // Only counts on cash accounts are read; the last Count argument is true when the
            // count already has an adjustment payment or agent transaction, or a note that starts
            // "Shift " and ends " close".
            List<DrawerGaps.Count> counts = await scope.db.CashCounts.AsNoTracking().Where((BusinessPlatform.Domain.Payments.CashCount k) => k.Date >= from && k.Date <= to && scope.db.FinancialAccounts.Any((FinancialAccount a) => a.Id == k.FinancialAccountId && a.Type == FinancialAccountType.Cash && (service._branch == null || a.BranchId == service._branch))).Select((BusinessPlatform.Domain.Payments.CashCount k) => new DrawerGaps.Count(k.FinancialAccountId, k.CreatedByUserId, k.CreatedAtUtc, k.Difference, k.AdjustmentPaymentId != null || k.AdjustmentAgentTxnId != null || (k.Note != null && k.Note.StartsWith("Shift ") && k.Note.EndsWith(" close")))).ToListAsync(c);
            IEnumerable<DrawerGaps.Count> source = DrawerGaps.Select(counts);
            // Differences within 0.005 either way count as balanced, so 0.004 is dropped and -0.01
            // is kept.
            List<DrawerGaps.Count> gaps = source.Where((DrawerGaps.Count k) => Math.Abs(k.Difference) > 0.005m).ToList();
            // Returning early skips the settings query when no gap needs attributing.
            if (gaps.Count == 0)
            {
                return new List<UserDrawer>();
            }

            var settings = await scope.db.BusinessSettings.AsNoTracking().Where((BusinessPlatform.Domain.Tenancy.BusinessSetting s) => s.Key == "cash.perUserDrawers" || s.Key == "cash.userDrawers").Select((BusinessPlatform.Domain.Tenancy.BusinessSetting s) => new
            {
                s.Key,
                s.Value
            }).ToListAsync(c);
            // Holders are used only when this flag reads true, in any letter case.
            bool perUserDrawers = string.Equals(settings.FirstOrDefault(s => s.Key == "cash.perUserDrawers")?.Value, "true", StringComparison.OrdinalIgnoreCase);
            // Entries are grouped by their value, the account id that ToUserGap looks up; an
            // account listed for two or more users gets no holder, so its gaps fall back to the
            // counting user.
            scope.holderByAccount = (perUserDrawers ? BusinessPlatform.Infrastructure.Services.BranchAccess.ParseUserDrawers(settings.FirstOrDefault(s => s.Key == "cash.userDrawers")?.Value).GroupBy((KeyValuePair<Guid, Guid> kv) => kv.Value).Where((IGrouping<Guid, KeyValuePair<Guid, Guid>> g) => g.Count() == 1).ToDictionary((IGrouping<Guid, KeyValuePair<Guid, Guid>> g) => g.Key, (IGrouping<Guid, KeyValuePair<Guid, Guid>> g) => g.Single().Key) : new Dictionary<Guid, Guid>());
            // Gaps with no user are dropped; per user, shortages are the negated sum of negative
            // differences and overages the sum of positive ones, so -3, -2 and +1 give 5 and 1.
            return gaps.Select(scope.ToUserGap).Where(k => k.User != Guid.Empty).GroupBy(k => k.User)
                .Select(g => new UserDrawer(g.Key, -g.Where(x => x.Difference < 0m).Sum(x => x.Difference), g.Where(x => x.Difference > 0m).Sum(x => x.Difference)))
                .ToList();
        }
    }

    private sealed class DrawerHolderScope
    {
        public DrawerGapScope parent = null!;

        public AppDbContext db = null!;

        /// <summary>
        /// Stays empty when per-user drawers are off, so ToUserGap then uses the counting user.
        /// </summary>
        public Dictionary<Guid, Guid> holderByAccount = [];

        // A gap is pinned on the one user holding that drawer, else on whoever counted it.
        internal (Guid User, decimal Difference) ToUserGap(DrawerGaps.Count k) =>
            (holderByAccount.TryGetValue(k.FinancialAccountId, out var holder) ? holder : k.CreatedByUserId, k.Difference);
    }
}
