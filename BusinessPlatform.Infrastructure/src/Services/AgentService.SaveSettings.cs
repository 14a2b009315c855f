using System.Text.Json;
using BusinessPlatform.Application.Agent;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using Errors = BusinessPlatform.Application.Common.Error;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AgentService : IAgentService
{
    /// <summary>
    /// Every part is checked before SaveChangesAsync runs, so a validation error returns with
    /// nothing written by this call. A null section leaves its stored setting untouched.
    /// </summary>
    public async Task<Result<AgentSettingsDto>> SaveSettingsAsync(SaveAgentSettings input, CancellationToken ct = default)
    {
        if (!await _entitlements.HasFeatureAsync(_currentUser.UserId, "agent_services", ct))
            return Errors.Forbidden("এজেন্ট সেবা আপনার প্ল্যানে নেই। · Agent banking is not part of your plan.");

        // A rate is its own row, so it has to point at a real account of this business.
        var wanted = (input.Rules ?? [])
            .Where(r => r.FloatAccountId is not null && r.FloatAccountId != Guid.Empty)
            .Select(r => r.FloatAccountId!.Value).Distinct().ToList();
        var known = wanted.Count == 0
            ? []
            : (await _db.FinancialAccounts.AsNoTracking()
                .Where(a => wanted.Contains(a.Id) && a.Type != FinancialAccountType.Cash)
                .Select(a => a.Id).ToListAsync(ct)).ToHashSet();
        if (wanted.Any(id => !known.Contains(id)))
            return Errors.Validation("কমিশনের হার এমন একটি ওয়ালেট বা সিমের, যেটি পাওয়া যায়নি। · A commission rate is set for a wallet or SIM that was not found.");

        var rules = (input.Rules ?? [])
            .Where(r => Enum.IsDefined(r.Kind) && Enum.IsDefined(r.Mode) && r.Value > 0)
            .GroupBy(r => (r.Kind, FloatAccountId: r.FloatAccountId is not null && r.FloatAccountId != Guid.Empty ? r.FloatAccountId : null))
            .Select(g => g.First())
            .Select(r => new AgentCommissionRule(r.Kind, r.Mode,
                Math.Clamp(r.Value, 0, r.Mode == CommissionMode.Percent ? 100m : 1000m),
                FloatAccountId: r.FloatAccountId is not null && r.FloatAccountId != Guid.Empty ? r.FloatAccountId : null))
            .OrderBy(r => r.Kind).ThenBy(r => r.FloatAccountId).ToList();

        // Where each wallet or SIM takes its commission. Switching one to per
        // transaction is refused while it still has DSR-paid commission to earn.
        if (input.Points is not null)
        {
            var ids = input.Points.Select(p => p.FloatAccountId).Distinct().ToList();
            var floats = ids.Count == 0
                ? []
                : (await _db.FinancialAccounts.AsNoTracking()
                    .Where(a => ids.Contains(a.Id)
                        && (a.Type == FinancialAccountType.MobileWallet || a.Type == FinancialAccountType.MobileRecharge))
                    .Select(a => a.Id).ToListAsync(ct)).ToHashSet();
            // Commission sources apply only to mobile wallets and recharge SIMs, and every point
            // value must be a defined enum member.
            if (ids.Any(id => !floats.Contains(id)) || input.Points.Any(p => !Enum.IsDefined(p.Point)))
                return Errors.Validation("কমিশন কোথা থেকে আসে, তা একটি ওয়ালেট বা সিমের জন্য ঠিক নয়। · A commission source is set for a wallet or SIM that was not found.");

            var perTxnIds = input.Points.Where(p => p.Point == AgentCommissionPoint.PerTransaction)
                .Select(p => p.FloatAccountId).ToList();
            if (perTxnIds.Count > 0)
            {
                // Only the first account still waiting on DSR commission is named in the error.
                var waiting = await _db.FinancialAccounts.AsNoTracking()
                    .Where(a => perTxnIds.Contains(a.Id) && a.DeferredCommission > 0)
                    .Select(a => new { a.Name, a.DeferredCommission })
                    .FirstOrDefaultAsync(ct);
                if (waiting is not null)
                    return Errors.Validation(
                        $"{waiting.Name}-এ DSR থেকে পাওয়া ৳{waiting.DeferredCommission:0.##} কমিশন এখনো আয় হয়নি। এই লোড বিক্রি শেষ হলে \"প্রতি লেনদেনে\" করুন। · {waiting.Name} still has {waiting.DeferredCommission:0.##} of DSR commission to earn. Switch it to per transaction once that load is sold.");
            }
        }

        // The points are merged into the ones already saved, so an account the
        // form did not send keeps its own.
        if (input.Points is not null)
        {
            var source = await _db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == PointsKey, ct);
            var nowOwed = AgentService.ParsePoints(source?.Value);
            // A later entry for the same account overwrites an earlier one.
            foreach (var p in input.Points) nowOwed[p.FloatAccountId] = p.Point;
            // Points are stored as their enum numbers, keyed by account id.
            var serialized = JsonSerializer.Serialize(nowOwed.ToDictionary(kv => kv.Key, kv => (int)kv.Value));
            if (source is null) _db.BusinessSettings.Add(new BusinessSetting { Key = PointsKey, Value = serialized });
            else source.Value = serialized;
        }

        // Offer packs of the recharge SIMs. A pack of an inactive or deleted SIM
        // is dropped and counted, so the caller can report it.
        int droppedPacks = 0;
        if (input.Offers is not null)
        {
            // The 200-pack limit counts the packs as sent, before any are dropped.
            if (input.Offers.Count > 200) return Errors.Validation("সর্বোচ্চ ২০০টি প্যাক রাখা যায়। · You can keep at most 200 packs.");

            var simIds = input.Offers.Select(o => o.FloatAccountId).Distinct().ToList();
            var sims = simIds.Count == 0
                ? []
                : (await _db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters(["SoftDelete"])
                    .Where(a => simIds.Contains(a.Id) && a.Type == FinancialAccountType.MobileRecharge)
                    .Select(a => new { a.Id, a.IsActive, a.IsDeleted }).ToListAsync(ct));
            var knownSims = sims.Select(a => a.Id).ToHashSet();
            var inactive = sims.Where(a => !a.IsActive || a.IsDeleted).Select(a => a.Id).ToHashSet();

            var keep = new List<AgentOfferPack>();
            foreach (var o in input.Offers)
            {
                var name = (o.Name ?? "").Trim();
                if (name.Length == 0 || name.Length > 60)
                    return Errors.Validation("প্যাকের নাম লিখুন (৬০ অক্ষরের মধ্যে)। · Give the pack a name (up to 60 characters).");
                if (!knownSims.Contains(o.FloatAccountId))
                    return Errors.Validation($"“{name}” প্যাকটি একটি রিচার্জ সিমের হতে হবে। · The pack “{name}” must belong to a recharge SIM.");
                // A dropped pack is left out of the list that replaces the stored one, so it is
                // removed.
                if (inactive.Contains(o.FloatAccountId)) { droppedPacks++; continue; }

                // Prices are compared in poisha, after conversion by Money.ToPoisha.
                var amount = Money.ToPoisha(o.Amount);
                var cashback = Money.ToPoisha(o.Cashback);
                if (amount <= 0 || cashback < 0 || cashback > amount)
                    return Errors.Validation("প্যাকের দাম শূন্যের বেশি হতে হবে, ক্যাশব্যাক দামের বেশি নয়। · A pack's price must be above zero and its cashback no more than the price.");
                // A pack sent with an empty id gets a new one, while an existing id is kept.
                keep.Add(new AgentOfferPack(o.Id == Guid.Empty ? Guid.NewGuid() : o.Id, o.FloatAccountId, name, amount, cashback));
            }
            var serialized = JsonSerializer.Serialize(keep);
            var existing = await _db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == OffersKey, ct);
            if (existing is null) _db.BusinessSettings.Add(new BusinessSetting { Key = OffersKey, Value = serialized });
            else existing.Value = serialized;
        }

        // The default DSR and offer cashback rate of each wallet or SIM, kept in
        // one setting row.
        if (input.Defaults is not null)
        {
            if (input.Defaults.Count > 200) return Errors.Validation("সর্বোচ্চ ২০০টি ডিফল্ট রাখা যায়। · You can keep at most 200 defaults.");

            var ids = input.Defaults.Select(d => d.FloatAccountId).Distinct().ToList();
            var floatTypes = ids.Count == 0 ? new Dictionary<Guid, FinancialAccountType>()
                : await _db.FinancialAccounts.AsNoTracking()
                    .Where(a => ids.Contains(a.Id) && (a.Type == FinancialAccountType.MobileWallet || a.Type == FinancialAccountType.MobileRecharge))
                    .ToDictionaryAsync(a => a.Id, a => a.Type, ct);
            if (ids.Any(id => !floatTypes.ContainsKey(id)))
                return Errors.Validation("ডিফল্ট শুধু মোবাইল ওয়ালেট বা রিচার্জ সিমের জন্য দেওয়া যায়। · A default can only be set for a mobile wallet or a recharge SIM.");

            var partyIds = input.Defaults.Where(d => d.DsrPartyId is not null && d.DsrPartyId != Guid.Empty).Select(d => d.DsrPartyId!.Value).Distinct().ToList();
            var parties = partyIds.Count == 0 ? []
                : (await _db.Parties.AsNoTracking().Where(p => partyIds.Contains(p.Id) && p.Kind != PartyKind.Customer && p.IsActive).Select(p => p.Id).ToListAsync(ct)).ToHashSet();
            if (partyIds.Any(id => !parties.Contains(id)))
                return Errors.Validation("এই DSR বা সরবরাহকারীকে খুঁজে পাওয়া যায়নি। · That DSR or supplier was not found.");

            var keep = new List<AgentFloatDefault>();
            // When several entries share an account, the last one sent wins, unlike rules, where
            // the first wins.
            foreach (var d in input.Defaults.GroupBy(d => d.FloatAccountId).Select(g => g.Last()))
            {
                // Rounded to two places away from zero, so 12.345 becomes 12.35.
                var pct = d.OfferCashbackPercent is { } raw ? Math.Round(raw, 2, MidpointRounding.AwayFromZero) : (decimal?)null;
                if (pct is < 0 or > 100)
                    return Errors.Validation("ক্যাশব্যাকের হার ০ থেকে ১০০ শতাংশের মধ্যে দিন। · Give the cashback rate as a percent between 0 and 100.");
                // A rate of 0 is the same as no rate.
                if (pct == 0) pct = null;
                if (pct is not null && floatTypes[d.FloatAccountId] != FinancialAccountType.MobileRecharge)
                    return Errors.Validation("অফারের ক্যাশব্যাক শুধু রিচার্জ সিমে হয়। · An offer cashback rate belongs to a recharge SIM only.");
                var party = d.DsrPartyId is not null && d.DsrPartyId != Guid.Empty ? d.DsrPartyId : null;

                // a row with neither is the same as no row, and is not saved as one
                if (party is not null || pct is not null)
                    keep.Add(new AgentFloatDefault(d.FloatAccountId, party, pct));
            }
            var existing = await _db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == DefaultsKey, ct);
            var serialized = JsonSerializer.Serialize(keep);
            if (existing is null) _db.BusinessSettings.Add(new BusinessSetting { Key = DefaultsKey, Value = serialized });
            else existing.Value = serialized;
        }

        // A save that sends packs with an empty rule list and no points leaves
        // the saved rules as they are.
        var emptied = input.Rules is { Count: 0 } && input.Points is null && input.Offers is not null;
        if (input.Rules is not null && !emptied)
        {
            var serialized = JsonSerializer.Serialize(rules.Select(r => new RuleRow((int)r.Kind, (int)r.Mode, r.Value, r.FloatAccountId)));
            var existing = await _db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == CommissionKey, ct);
            if (existing is null) _db.BusinessSettings.Add(new BusinessSetting { Key = CommissionKey, Value = serialized });
            else existing.Value = serialized;
        }

        // All changed setting rows are written in this one save.
        await _db.SaveChangesAsync(ct);
        // The settings are read back after the save, with the dropped-pack count of this call
        // added.
        return Result.Success(await GetSettingsAsync(ct) with { DroppedPacks = droppedPacks });
    }
}
