/*
 * Reads and records mobile-money agent transactions and keeps the business's agent settings.
 * Listing and lookup load transactions untracked, then add the names of their float and cash
 * accounts, the float's provider and the party's name to build DTOs. Commission rules, per-account
 * earn points, offer packs and float defaults are stored as JSON text in BusinessSettings under
 * four keys. Malformed or empty JSON gives an empty result instead of an error. Creating and
 * correcting run inside a UnitOfWork database transaction, and a correction cancels the old entry
 * before booking the new one.
 */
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
    /// A send is anything that is not CashOut, Commission, FloatIn or FloatOut, so a kind added to
    /// AgentTxnKind later counts as a send unless it is added to this exclusion.
    /// </summary>
    private static bool IsSend(AgentTxnKind k) => k is not (AgentTxnKind.CashOut or AgentTxnKind.Commission or AgentTxnKind.FloatIn or AgentTxnKind.FloatOut);
    /// <summary>
    /// FloatIn and FloatOut are the DSR kinds; these are the only kinds for which SettledOf returns
    /// a non-zero amount.
    /// </summary>
    private static bool IsDsrFloat(AgentTxnKind k) => k is AgentTxnKind.FloatIn or AgentTxnKind.FloatOut;
    // The amount settled on a DSR transaction: the amount net of the due and of fee / deferred commission / charge.
    // Zero for a non-DSR kind.
    private static decimal SettledOf(AgentTransaction t) => t.Kind switch
    {
        AgentTxnKind.FloatIn => t.Amount - t.DsrDue - t.Fee - t.DeferredCommission,
        AgentTxnKind.FloatOut => t.Amount - t.DsrDue - t.DsrCharge,
        _ => 0m,
    };

    /// <summary>
    /// Both date bounds are inclusive. Rows come newest date first, and within a date by descending
    /// number.
    /// </summary>
    public async Task<IReadOnlyList<AgentTxnDto>> ListAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var rows = await _db.AgentTransactions.AsNoTracking()
            .Where(t => t.Date >= from && t.Date <= to)
            .OrderByDescending(t => t.Date).ThenByDescending(t => t.Number)
            .ToListAsync(ct);
        // Returning early on an empty range skips the account and party lookups entirely.
        if (rows.Count == 0) return Array.Empty<AgentTxnDto>();

        // Float and cash account ids are merged into one distinct set, so a single query resolves
        // every account name the page needs.
        var acctIds = rows.SelectMany(t => new[] { t.FloatAccountId, t.CashAccountId }).Distinct().ToList();
        var accounts = await _db.FinancialAccounts.AsNoTracking().Where(a => acctIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => new { a.Name, a.Provider }, ct);

        var partyIds = rows.Where(t => t.PartyId.HasValue).Select(t => t.PartyId!.Value);
        var parties = await PartyNamesAsync(partyIds, ct);

        return rows.Select(t =>
        {
            // A missing account leaves f or c null, which below becomes an empty name and a null
            // provider rather than an exception.
            accounts.TryGetValue(t.FloatAccountId, out var f);
            accounts.TryGetValue(t.CashAccountId, out var c);
            // The party name is null both when the transaction has no party and when the party id
            // no longer resolves.
            return ToDto(t, f?.Name ?? "", c?.Name ?? "", f?.Provider,
                t.PartyId is Guid pid ? parties.GetValueOrDefault(pid) : null);
        }).ToList();
    }

    /// <summary>
    /// Returns null when the id is unknown. Otherwise it issues separate queries for the float
    /// account, the cash account and, if present, the party.
    /// </summary>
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

    /// <summary>
    /// Duplicate ids are collapsed first; with no ids the method returns an empty map without
    /// touching the database.
    /// </summary>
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

    /// <summary>
    /// One query fetches all four setting rows. Each key is then picked from that list, and an
    /// absent key parses to an empty collection.
    /// </summary>
    public async Task<AgentSettingsDto> GetSettingsAsync(CancellationToken ct)
    {
        var rows = await _db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == CommissionKey || s.Key == PointsKey || s.Key == OffersKey || s.Key == DefaultsKey).ToListAsync(ct);
        var raw = rows.Where(s => s.Key == CommissionKey).Select(s => s.Value).FirstOrDefault();
        var rules = ParseRules(raw);
        // With no stored rules, or with rules that all fail to parse, the built-in DefaultRules
        // are returned in their place.
        if (rules.Count == 0) rules = DefaultRules;
        // Only active MobileWallet and MobileRecharge accounts are listed, ordered by provider and
        // then by name.
        var accounts = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => (a.Type == FinancialAccountType.MobileWallet || a.Type == FinancialAccountType.MobileRecharge) && a.IsActive)
            .OrderBy(a => a.Provider).ThenBy(a => a.Name).ToListAsync(ct);
        var points = ParsePoints(rows.Where(s => s.Key == PointsKey).Select(s => s.Value).FirstOrDefault());
        var offers = ParseOffers(rows.Where(s => s.Key == OffersKey).Select(s => s.Value).FirstOrDefault());
        var defaults = ParseDefaults(rows.Where(s => s.Key == DefaultsKey).Select(s => s.Value).FirstOrDefault());
        // Each account takes its stored earn point or its type's default. The third argument is
        // true exactly when no point is stored for that account.
        return new AgentSettingsDto(rules,
            accounts.Select(a => new AgentFloatPoint(
                a.Id, points.GetValueOrDefault(a.Id, DefaultPoint(a.Type)), !points.ContainsKey(a.Id))).ToList(),
            offers, null, defaults);
    }

    // The commission earn point by account type: a wallet float pays on CASH-IN (the recharge), any other account on
    // SEND.
    private static AgentCommissionPoint DefaultPoint(FinancialAccountType type) =>
        type == FinancialAccountType.MobileRecharge ? AgentCommissionPoint.AtPurchase : AgentCommissionPoint.PerTransaction;

    /// <summary>The commission-earn point of a float account, stored under its own <see cref="PointsKey"/> setting;
    /// an account with no stored point takes its type's default.</summary>
    private async Task<AgentCommissionPoint> CommissionPointAsync(FinancialAccount floatAcct, CancellationToken ct)
    {
        // The points map is read fresh on every call. A missing setting, bad JSON or an unlisted
        // account all yield DefaultPoint for the account's type.
        var json = await _db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == PointsKey).Select(s => s.Value).FirstOrDefaultAsync(ct);
        return ParsePoints(json).GetValueOrDefault(floatAcct.Id, DefaultPoint(floatAcct.Type));
    }

    /// <summary>
    /// The stored shape is a JSON object from account Guid to the integer code of the point. An
    /// entry whose code is not a defined AgentCommissionPoint is dropped, so that account falls
    /// back to its default.
    /// </summary>
    private static Dictionary<Guid, AgentCommissionPoint> ParsePoints(string? json)
    {
        var result = new Dictionary<Guid, AgentCommissionPoint>();
        // Null, empty or whitespace text short-circuits to an empty map.
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            foreach (var (id, code) in JsonSerializer.Deserialize<Dictionary<Guid, int>>(json) ?? new Dictionary<Guid, int>())
                if (Enum.IsDefined(typeof(AgentCommissionPoint), code)) result[id] = (AgentCommissionPoint)code;
        }
        catch (JsonException) { }
        return result;
    }

    /// <summary>Stages a float account onto AT PURCHASE when it has no stored point. Only an absent entry is filled,
    /// so a point already stored is never disturbed.</summary>
    private async Task StageAtPurchasePointAsync(Guid floatAccountId, CancellationToken ct)
    {
        // Serialised on a per-business lock so two concurrent stagings don't overwrite each other's map.
        await UnitOfWork.LockDocumentAsync(_db, "agent-points", _db.CurrentBusinessId, ct);
        // The row is read tracked, so assigning attr.Value below is picked up by the context.
        // Nothing is saved here, and the caller's save commits the change.
        var attr = await _db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == PointsKey, ct);
        var points = ParsePoints(attr?.Value);
        // The lock is taken before this read, so a concurrent staging sees the map as already
        // updated by the holder.
        if (points.ContainsKey(floatAccountId)) return;            // already decided — leave it alone

        points[floatAccountId] = AgentCommissionPoint.AtPurchase;
        // The whole map is written back as integer codes, which is the same shape ParsePoints
        // reads.
        var json = JsonSerializer.Serialize(points.ToDictionary(kv => kv.Key, kv => (int)kv.Value));
        // The first staged point creates the setting row; later ones overwrite its value.
        if (attr is null) _db.BusinessSettings.Add(new BusinessSetting { Key = PointsKey, Value = json });
        else attr.Value = json;
    }

    private static IReadOnlyList<AgentFloatDefault> ParseDefaults(string? json)
    {
        // Blank text gives an empty list; JSON "null" deserialises to null and also yields an
        // empty list.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<AgentFloatDefault>();
        try { return JsonSerializer.Deserialize<List<AgentFloatDefault>>(json) ?? new List<AgentFloatDefault>(); }
        catch (JsonException) { return Array.Empty<AgentFloatDefault>(); }
    }

    private static IReadOnlyList<AgentOfferPack> ParseOffers(string? json)
    {
        // Same tolerant parse as ParseDefaults: blank, null or malformed text yields an empty
        // list.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<AgentOfferPack>();
        try { return JsonSerializer.Deserialize<List<AgentOfferPack>>(json) ?? new List<AgentOfferPack>(); }
        catch (JsonException) { return Array.Empty<AgentOfferPack>(); }
    }

    private static IReadOnlyList<AgentCommissionRule> ParseRules(string? json)
    {
        // Blank text returns no rules, which makes GetSettingsAsync fall back to DefaultRules.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<AgentCommissionRule>();
        try
        {
            var rows = JsonSerializer.Deserialize<List<RuleRow>>(json) ?? new List<RuleRow>();
            // A row is kept only when both its kind and its mode are defined enum codes. Its value
            // and float account id pass through unchecked, and every parsed rule is built with the
            // last flag false.
            return rows.Where(r => Enum.IsDefined(typeof(AgentTxnKind), r.kind) && Enum.IsDefined(typeof(CommissionMode), r.mode))
                       .Select(r => new AgentCommissionRule((AgentTxnKind)r.kind, (CommissionMode)r.mode, r.value, r.floatAccountId, false)).ToList();
        }
        catch (JsonException) { return Array.Empty<AgentCommissionRule>(); }
    }

    /// <summary>
    /// The whole creation runs in one database transaction. The null third argument is passed to
    /// CreateCoreAsync.
    /// </summary>
    public Task<Result<AgentTxnDto>> CreateAsync(CreateAgentTxn input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => CreateCoreAsync(input, token, null), ct);

    /// <summary>Cancel the entry and book the corrected one in its place, in one database transaction:
    /// a refused cancel or a refused new entry leaves the original standing.</summary>
    public Task<Result<AgentTxnDto>> CorrectAsync(Guid id, CreateAgentTxn input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            // Cancelling first means a failed cancel returns its error without attempting the new
            // entry.
            var cancelled = await CancelCoreAsync(id, token);
            if (cancelled.IsFailure) return Result.Failure<AgentTxnDto>(cancelled.Error);
            return await CreateCoreAsync(input, token, null);
        }, ct);

    /// <summary>
    /// A null CustomerDiscount is shown as zero. Cancelled is derived from CancelledAtUtc being
    /// set, and the settled amount comes from SettledOf, so it is zero for non-DSR kinds. For
    /// example, a FloatIn of 1000 with due 200, fee 10 and deferred commission 5 settles at 785.
    /// </summary>
    private static AgentTxnDto ToDto(AgentTransaction t, string floatName, string cashName, string? provider, string? partyName) =>
        new(t.Id, t.Number, t.Kind, t.Date, t.FloatAccountId, floatName, t.CashAccountId, cashName,
            t.Amount, t.Fee, t.CustomerMsisdn, t.Reference, t.Note, t.CashFee, provider, t.CancelledAtUtc is not null,
            t.PartyId, partyName, t.Due, t.CustomerDiscount ?? 0m, t.DsrDue, t.DsrCharge, SettledOf(t),
            t.DeferredCommission, t.OfferCashback);
}
