using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Agent;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Text.Json;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Mobile-money agent transactions (deposit / withdraw / float purchase / commission payout).</summary>
public sealed partial class AgentService : IAgentService
{
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly ICurrentUser _currentUser;
    private readonly IEntitlementService _entitlements;
    private readonly IJournalService _journal;
    private readonly IBranchAccess _branch;
    private readonly IUserPermissions _permissions;
    // Commission: a per-business rule set + per-float earn point, in BusinessSetting — no schema change.
    private const string CommissionKey = "agent.commissionRules";
    private const string PointsKey = "agent.commissionPoints";
    private const string OffersKey = "agent.offerPacks";
    private const string DefaultsKey = "agent.floatDefaults";
    private const string VoucherPrefix = "Agent ";

    public AgentService(AppDbContext db, INumberingService numbering, ICurrentUser currentUser, IEntitlementService entitlements, IJournalService journal, IBranchAccess branch, IUserPermissions permissions)
    {
        _db = db;
        _numbering = numbering;
        _currentUser = currentUser;
        _entitlements = entitlements;
        _journal = journal;
        _branch = branch;
        _permissions = permissions;
    }

    /// <summary>
    /// Every kind not listed here counts as a send; the summary's FloatIn and FloatOut split on
    /// this test, so a new kind that moves float out must be added to the list.
    /// </summary>
    private static bool IsSend(AgentTxnKind k) => k is not (AgentTxnKind.Withdraw or AgentTxnKind.FloatPurchase or AgentTxnKind.DsrFloatIn or AgentTxnKind.DsrFloatOut);
    private static bool IsDsrFloat(AgentTxnKind k) => k is AgentTxnKind.DsrFloatIn or AgentTxnKind.DsrFloatOut;
    // The amount settled on a DSR transaction: the amount net of the due and of fee / deferred commission / charge.
    // Zero for a non-DSR kind.
    private static decimal SettledOf(AgentTransaction t) => t.Kind switch
    {
        AgentTxnKind.DsrFloatIn => t.Amount - t.DsrDue - t.Fee - t.DeferredCommission,
        AgentTxnKind.DsrFloatOut => t.Amount - t.DsrDue - t.DsrCharge,
        _ => 0m,
    };

    public async Task<IReadOnlyList<AgentTxnDto>> ListAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var rows = await _db.AgentTransactions.AsNoTracking()
            .Where(t => t.Date >= from && t.Date <= to)
            .OrderByDescending(t => t.Date).ThenByDescending(t => t.Number)
            .ToListAsync(ct);
        if (rows.Count == 0) return Array.Empty<AgentTxnDto>();

        // Float and cash account names are looked up in one query for all rows; a missing account
        // shows as an empty name rather than failing the list.
        var acctIds = rows.SelectMany(t => new[] { t.FloatAccountId, t.CashAccountId }).Distinct().ToList();
        var accounts = await _db.FinancialAccounts.AsNoTracking().Where(a => acctIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => new { a.Name, a.Provider }, ct);

        var partyIds = rows.Where(t => t.PartyId.HasValue).Select(t => t.PartyId!.Value);
        var parties = await PartyNamesAsync(partyIds, ct);

        return rows.Select(t =>
        {
            accounts.TryGetValue(t.FloatAccountId, out var f);
            accounts.TryGetValue(t.CashAccountId, out var c);
            // The provider comes from the float account only; the cash account's provider is not
            // shown.
            return ToDto(t, f?.Name ?? "", c?.Name ?? "", f?.Provider,
                t.PartyId is Guid pid ? parties.GetValueOrDefault(pid) : null);
        }).ToList();
    }

    public async Task<AgentTxnDto?> GetAsync(Guid id, CancellationToken ct)
    {
        var t = await _db.AgentTransactions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (t is null) return null;
        var f = await _db.FinancialAccounts.AsNoTracking().Where(a => a.Id == t.FloatAccountId)
            .Select(a => new { a.Name, a.Provider }).FirstOrDefaultAsync(ct);
        var c = await _db.FinancialAccounts.AsNoTracking().Where(a => a.Id == t.CashAccountId)
            .Select(a => new { a.Name, a.Provider }).FirstOrDefaultAsync(ct);
        string? party = null;
        if (t.PartyId is { } pid)
            party = (await _db.PartiesForDocuments.AsNoTracking().Where(p => p.Id == pid)
                .Select(p => p.Name).FirstOrDefaultAsync(ct));
        return ToDto(t, f?.Name ?? "", c?.Name ?? "", f?.Provider, party);
    }

    private async Task<Dictionary<Guid, string>> PartyNamesAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        if (list.Count == 0) return new Dictionary<Guid, string>();
        return await _db.PartiesForDocuments.AsNoTracking().Where(p => list.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
    }

    // The deferred wallet-recharge commission: both the deferred account and the interim release are the shared
    // DeferredRechargeCommission helper's.
    private Task<Guid> DeferredAccountAsync(CancellationToken ct) => DeferredRechargeCommission.DeferredAccountAsync(_journal, ct);

    private static decimal ReleaseFor(decimal deferred, decimal sold, decimal floatBefore, decimal floatAfter) =>
        DeferredRechargeCommission.ReleaseFor(deferred, sold, floatBefore, floatAfter);

    public async Task<AgentSummaryDto> SummaryAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var txns = await _db.AgentTransactions.AsNoTracking().Where(t => t.Date >= from && t.Date <= to).ToListAsync(ct);
        var accounts = await _db.FinancialAccounts
            .Where(a => a.Type == FinancialAccountType.Float && a.IsActive)
            .OrderBy(a => a.Provider).ThenBy(a => a.Name).ToListAsync(ct);
        return new AgentSummaryDto(
            FloatIn: txns.Where(t => IsSend(t.Kind)).Sum(t => t.Amount),
            FloatOut: txns.Where(t => !IsSend(t.Kind)).Sum(t => t.Amount),
            Commission: txns.Where(t => t.Kind is AgentTxnKind.FloatPurchase or AgentTxnKind.CommissionPayout).Sum(t => t.Amount),
            Deferred: txns.Where(t => IsDsrFloat(t.Kind)).Sum(t => t.Fee + t.DeferredCommission),
            Accounts: accounts.Select(a => new AgentFloatAccountDto(
                a.Id, a.Name, a.Provider, a.Balance, CommissionPointCode(a.CommissionPoint))).ToList());
    }

    public async Task<AgentSettingsDto> GetSettingsAsync(CancellationToken ct)
    {
        var rows = await _db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == CommissionKey || s.Key == PointsKey || s.Key == OffersKey || s.Key == DefaultsKey).ToListAsync(ct);
        var raw = rows.Where(s => s.Key == CommissionKey).Select(s => s.Value).FirstOrDefault();
        var rules = ParseRules(raw);
        // An absent, empty or unreadable rule set falls back to the built-in defaults, so the page
        // never shows an empty rule list; an explicitly saved empty set also reads back as the
        // defaults.
        if (rules.Count == 0) rules = AgentCommissionRule.Default;
        var accounts = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => a.Type == FinancialAccountType.Float && a.IsActive)
            .OrderBy(a => a.Provider).ThenBy(a => a.Name).ToListAsync(ct);
        var points = ParsePoints(rows.Where(s => s.Key == PointsKey).Select(s => s.Value).FirstOrDefault());
        var offers = ParseOffers(rows.Where(s => s.Key == OffersKey).Select(s => s.Value).FirstOrDefault());
        var defaults = ParseDefaults(rows.Where(s => s.Key == DefaultsKey).Select(s => s.Value).FirstOrDefault());
        return new AgentSettingsDto(rules,
            accounts.Select(a => new AgentFloatAccountDto(
                a.Id, a.Name, a.Provider, a.Balance,
                CommissionPointCode(points.GetValueOrDefault(a.Id, DefaultPoint(a.Type))))).ToList(),
            offers, defaults);
    }

    // The commission earn point by account type: a wallet float pays on CASH-IN (the recharge), any other account on
    // SEND.
    private static AgentCommissionPoint DefaultPoint(FinancialAccountType type) =>
        type == FinancialAccountType.Float ? AgentCommissionPoint.AtPurchase : AgentCommissionPoint.Send;

    /// <summary>Which of <paramref name="sims"/> earn commission per transaction, judged by their commission-earn
    /// points against the pooled batches of <paramref name="rules"/>.</summary>
    private async Task<HashSet<Guid>> EarnsPerTransactionAsync(IReadOnlyList<Guid> sims, IReadOnlyList<AgentCommissionRule> rules, CancellationToken ct)
    {
        var earning = new HashSet<Guid>();
        var pooled = AgentCommissionPooling.PooledBatches(rules);
        // With no pooled batches or no accounts, nothing earns per transaction and the database is
        // not queried.
        if (pooled.Count == 0 || sims.Count == 0) return earning;

        var accts = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => sims.Contains(a.Id) && a.IsActive)
            .Select(a => new { a.Id, a.Type, a.CommissionPoint }).ToListAsync(ct);
        if (accts.Count == 0) return earning;

        var settings = await _db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == PointsKey).Select(s => s.Value).FirstOrDefaultAsync(ct);
        var points = ParsePoints(settings);
        // Each account's key uses the stored point, or the type default when none is stored, so an
        // account absent from the settings map still takes part.
        var keys = accts.ToDictionary(a => a.Id, a => AgentCommissionPooling.PointKey(points.GetValueOrDefault(a.Id, DefaultPoint(a.Type))));

        return AgentCommissionPooling.PointsEarn(keys, pooled);
    }

    /// <summary>The commission-earn point of a float account, stored under its own <see cref="PointsKey"/> setting;
    /// an account with no stored point takes its type's default.</summary>
    private async Task<AgentCommissionPoint> CommissionPointAsync(FinancialAccount floatAcct, CancellationToken ct)
    {
        var json = await _db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == PointsKey).Select(s => s.Value).FirstOrDefaultAsync(ct);
        // One settings read per call; the whole map is parsed to pick a single account.
        return ParsePoints(json).GetValueOrDefault(floatAcct.Id, DefaultPoint(floatAcct.Type));
    }

    private static Dictionary<Guid, AgentCommissionPoint> ParsePoints(string? json)
    {
        var result = new Dictionary<Guid, AgentCommissionPoint>();
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            // Codes outside the enum are skipped one by one and a JSON error drops the whole map,
            // so every account then falls back to its type's default point.
            foreach (var (id, code) in JsonSerializer.Deserialize<Dictionary<Guid, int>>(json) ?? new Dictionary<Guid, int>())
                if (Enum.IsDefined(typeof(AgentCommissionPoint), code)) result[id] = (AgentCommissionPoint)code;
        }
        catch (JsonException) { }
        return result;
    }

    public async Task<Result<AgentSettingsDto>> SaveSettingsAsync(SaveAgentSettings input, CancellationToken ct)
    {
        // Reject a bad rule set rather than store it: a rule the calculator can't price would silently accrue nothing.
        foreach (var r in input.Rules ?? Array.Empty<AgentCommissionRule>())
        {
            // Kind is checked through its int value; any int can be cast to an enum, so without
            // this an out-of-range value from the request would be serialised and then silently
            // dropped by ParseRules on the next read.
            if (!Enum.IsDefined(typeof(AgentTxnKind), (int)r.Kind)) return Result.Fail<AgentSettingsDto>("Unknown transaction type.");
            if (!Enum.IsDefined(typeof(CommissionMode), r.Mode)) return Result.Fail<AgentSettingsDto>("Unknown commission mode.");
            if (r.Value < 0) return Result.Fail<AgentSettingsDto>("A commission value can't be negative.");
        }

        // Stored as plain ints with lower-case names, the shape ParseRules reads back through
        // RuleRow; renaming a field here orphans every saved rule set.
        var json = JsonSerializer.Serialize((input.Rules ?? Array.Empty<AgentCommissionRule>()).Select(r => new
        {
            kind = (int)r.Kind, mode = (int)r.Mode, value = r.Value, floatAccountId = r.FloatAccountId,
        }));
        var setting = await _db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == CommissionKey, ct);
        if (setting is null) _db.BusinessSettings.Add(new BusinessSetting { Key = CommissionKey, Value = json });
        else setting.Value = json;

        // The earn point per float account, stored under its own key as the int map; only a real account id is kept.
        var requested = (input.Points ?? new Dictionary<Guid, AgentCommissionPoint>())
            .Where(kv => Enum.IsDefined(typeof(AgentCommissionPoint), (int)kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value);
        // All accounts, active or not and of any type, make up the known-id set, so a point or
        // default for an inactive account is kept.
        var accounts = await _db.FinancialAccounts.AsNoTracking()
            .Select(a => new { a.Id, a.Type, a.CommissionPoint }).ToListAsync(ct);
        var knownIds = accounts.Select(a => a.Id).ToHashSet();
        var saved = await _db.FinancialAccounts.AsNoTracking().Where(a => a.Type == FinancialAccountType.Float)
            .ToDictionaryAsync(a => a.Id, a => a.CommissionPoint, ct);
        // The requested points are merged with the account's stored point over the known ids;
        // points is the full map that both gets stored and drives the reapportioning below.
        var enum_ = AgentCommissionPooling.ApplyPoints(saved, requested, knownIds);
        var points = enum_.ToDictionary(kv => kv.Key, kv => (int)kv.Value);
        var pattr = await _db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == PointsKey, ct);
        var pjson = JsonSerializer.Serialize(points);
        if (pattr is null) _db.BusinessSettings.Add(new BusinessSetting { Key = PointsKey, Value = pjson });
        else pattr.Value = pjson;

        // Offer packs: a surge pack with free codes but no codes is dropped; the codes themselves are not stored.
        var offers = (input.OfferPacks ?? Array.Empty<AgentOfferPack>())
            .Where(o => !string.IsNullOrWhiteSpace(o.Code) && o.Amount > 0 && Enum.IsDefined(typeof(AgentOfferKind), o.Kind)
                        && !(o.Kind == AgentOfferKind.Surge && o.FreeCodes > 0 && o.Codes.Length == 0))
            .Select(o => new AgentOfferPack(o.Code.Trim(), o.Amount, o.Points,
                o.Kind == AgentOfferKind.Bonus ? 0m : o.Cost, o.Kind,
                (o.Renewals ?? Array.Empty<AgentOfferPack>())
                    .Where(r => !string.IsNullOrWhiteSpace(r.Code) && r.Amount > 0 && !r.Offline && Enum.IsDefined(typeof(AgentOfferKind), r.Kind))
                    .Select(r => new AgentOfferPack(r.Code.Trim(), r.Amount, r.Points,
                        r.Kind == AgentOfferKind.Bonus ? 0m : r.Cost, r.Kind)).ToArray(),
                o.FreeCodes,
                o.Codes.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct().ToArray()))
            .ToList();
        var oattr = await _db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == OffersKey, ct);
        var ojson = JsonSerializer.Serialize(offers.Select(o => new
        {
            code = o.Code, amount = o.Amount, points = o.Points, cost = o.Cost, kind = (int)o.Kind,
            renewals = o.Renewals.Select(r => new { code = r.Code, amount = r.Amount, points = r.Points, cost = r.Cost, kind = (int)r.Kind }),
            freeCodes = o.FreeCodes,
        }));
        if (oattr is null) _db.BusinessSettings.Add(new BusinessSetting { Key = OffersKey, Value = ojson });
        else oattr.Value = ojson;

        // The per-float start-of-day amounts; a figure for an account that no longer exists is dropped.
        var defaults = (input.FloatDefaults ?? Array.Empty<AgentFloatDefault>())
            .Where(d => knownIds.Contains(d.FloatAccountId)).ToList();
        var dattr = await _db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == DefaultsKey, ct);
        var djson = JsonSerializer.Serialize(defaults.Select(d => new { floatAccountId = d.FloatAccountId, credit = d.Credit, debit = d.Debit }));
        if (dattr is null) _db.BusinessSettings.Add(new BusinessSetting { Key = DefaultsKey, Value = djson });
        else dattr.Value = djson;

        // Re-pointing a float changes how an existing batch divides between its members, so the batch's transactions
        // are reapportioned over the dates they span.
        var affected = accounts.Where(a => a.Type == FinancialAccountType.Float && points.ContainsKey(a.Id) && (AgentCommissionPoint)points[a.Id] != DefaultPoint(a.Type))
            .Select(a => a.Id).ToList();
        var batch = AgentCommissionPooling.OnPoints(points).ToList();
        if (affected.Count > 0 && batch.Count > 1)
        {
            // The date range covers every transaction ever posted on the batch's floats, not the
            // settings date, so a re-point can repost the batch's whole history.
            var spans = await _db.AgentTransactions.AsNoTracking()
                .Where(t => batch.Contains(t.FloatAccountId)).Select(t => t.Date).ToListAsync(ct);
            if (spans.Count > 0)
            {
                var from = spans.Min(); var to = spans.Max();
                var scope = AgentAccess.Active(_currentUser)?.Id;
                // The repost runs in its own database transaction and saves inside it; the
                // settings rows staged above are added to the same context, so they may be written
                // by that save before the final one.
                var repost = await UnitOfWork.InTransactionAsync<int>(_db, async token =>
                {
                    var from2 = await ReapportionAsync(batch, from, to, scope, token);
                    await _db.SaveChangesAsync(token);
                    return from2;
                }, ct);
                // A positive count means ReapportionAsync reported reposted work; this save is
                // separate from the one inside the transaction.
                if (repost > 0) await _db.SaveChangesAsync(ct);
            }
        }

        // This save writes the settings when nothing was reapportioned; the settings are then
        // re-read from the database so the response reflects what was stored, including the
        // default rule fallback.
        await _db.SaveChangesAsync(ct);
        return Result.Ok(await GetSettingsAsync(ct));
    }

    /// <summary>Stages a float account onto AT PURCHASE when it has no stored point. Only an absent entry is filled,
    /// so a point already stored is never disturbed.</summary>
    private async Task StageAtPurchasePointAsync(Guid floatAccountId, CancellationToken ct)
    {
        // Serialised on a per-business lock so two concurrent stagings don't overwrite each other's map.
        await UnitOfWork.LockDocumentAsync(_db, "agent-points", _db.CurrentBusinessId, ct);
        var attr = await _db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == PointsKey, ct);
        var points = ParsePoints(attr?.Value);
        // An existing entry, whatever point it holds, is left untouched; only a missing entry is
        // set, so an explicit SEND choice is never turned back into AT PURCHASE.
        if (points.ContainsKey(floatAccountId)) return;            // already decided — leave it alone

        points[floatAccountId] = AgentCommissionPoint.AtPurchase;
        // Written back as the same Guid-to-int map ParsePoints reads; nothing is saved here, so
        // the caller's save commits it.
        var json = JsonSerializer.Serialize(points.ToDictionary(kv => kv.Key, kv => (int)kv.Value));
        if (attr is null) _db.BusinessSettings.Add(new BusinessSetting { Key = PointsKey, Value = json });
        else attr.Value = json;
    }

    private static IReadOnlyList<AgentFloatDefault> ParseDefaults(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<AgentFloatDefault>();
        // A malformed stored value yields an empty list rather than an error, so a corrupt setting
        // reads as "no defaults" instead of failing the settings page.
        try { return JsonSerializer.Deserialize<List<AgentFloatDefault>>(json) ?? new List<AgentFloatDefault>(); }
        catch (JsonException) { return Array.Empty<AgentFloatDefault>(); }
    }

    private static IReadOnlyList<AgentOfferPack> ParseOffers(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<AgentOfferPack>();
        try { return JsonSerializer.Deserialize<List<AgentOfferPack>>(json) ?? new List<AgentOfferPack>(); }
        catch (JsonException) { return Array.Empty<AgentOfferPack>(); }
    }

    private static IReadOnlyList<AgentCommissionRule> ParseRules(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<AgentCommissionRule>();
        try
        {
            var rows = JsonSerializer.Deserialize<List<RuleRow>>(json) ?? new List<RuleRow>();
            // Rows with an unknown kind or mode are dropped rather than failing the whole set;
            // every rule read back here carries false as its last argument.
            return rows.Where(r => Enum.IsDefined(typeof(AgentTxnKind), r.kind) && Enum.IsDefined(typeof(CommissionMode), r.mode))
                       .Select(r => new AgentCommissionRule((AgentTxnKind)r.kind, (CommissionMode)r.mode, r.value, r.floatAccountId, false)).ToList();
        }
        catch (JsonException) { return Array.Empty<AgentCommissionRule>(); }
    }

    public Task<Result<AgentTxnDto>> CreateAsync(CreateAgentTxn input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => CreateCoreAsync(input, token, null), ct);
}
