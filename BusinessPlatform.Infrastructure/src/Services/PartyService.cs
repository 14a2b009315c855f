/*
 * Reads and edits the party records behind customer and supplier screens: paged search lists,
 * single lookups, a duplicate-phone report, create, update, delete-or-switch-off, and per-party
 * notes, addresses, item rates and price tier. Create runs inside a database transaction so the
 * new party and its opening-balance journal are posted together. The other writes save directly
 * and mostly re-read through GetAsync, so every returned PartyDto carries the count of paused
 * recurring invoices. Validate, Clean and Apply are shared by create and update, so both store
 * trimmed values and the normalized phone used for uniqueness checks and search.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Customers and suppliers: one party table, seen as customers (Customer/Both) or suppliers
/// (Vendor/Both). <see cref="Party.Balance"/> is positive when the party owes the business and
/// negative when the business holds their money. Master data edits never touch the balance;
/// balance changes go through AdjustBalanceAsync and WaiveAsync, each with its journal.
/// </summary>
public sealed partial class PartyService(
    AppDbContext db,
    IJournalService journal,
    INumberingService numbering,
    ICurrentUser user,
    IUserPermissions permissions) : IPartyService
{
    /// <summary>Half a paisa or less counts as nothing owed.</summary>
    private const decimal Tol = 0.005m;

    /// <summary>
    /// Filters first, counts the filtered set, then sorts and takes one page, so the total covers
    /// every match and not just the rows returned. Paused recurring plans are counted only for the
    /// parties on that page.
    /// </summary>
    public async Task<PagedResult<PartyDto>> ListAsync(PageRequest page, PartyKind? kind, bool activeOnly, CancellationToken ct)
    {
        // Read-only query: nothing loaded here is tracked for saving.
        var q = db.Parties.AsNoTracking();
        // A customer list also shows parties that are both; so does a supplier list.
        if (kind is PartyKind.Both) q = q.Where(p => p.Kind == PartyKind.Both);
        else if (kind is { } k) q = q.Where(p => p.Kind == k || p.Kind == PartyKind.Both);
        // Switched-off parties, such as those a delete turned off because they had history, are
        // hidden only when activeOnly is set.
        if (activeOnly) q = q.Where(p => p.IsActive);
        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            // The trimmed text is used both as a LIKE pattern and as a phone number.
            var s = page.Search.Trim();
            // Backslash is escaped first, so the escapes added for % and _ are not themselves
            // doubled. For example, "50%" becomes "%50\%%", which matches a literal "50%" anywhere
            // in the name or phone.
            var like = "%" + s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            // When the search text normalizes to a phone number, it is also compared exactly
            // against the stored normalized phone. When Normalize gives null, that branch is
            // dropped by the phone != null test.
            var phone = PartyPhone.Normalize(s);
            q = q.Where(p => EF.Functions.ILike(p.Name, like, "\\")
                             || (p.Phone != null && EF.Functions.ILike(p.Phone, like, "\\"))
                             || (phone != null && p.PhoneNormalized == phone));
        }
        // Both filters use the Tol margin. A balance of 0.004 appears under neither "due" nor
        // "payable", while 0.01 counts as due.
        if (page.IsFilter("due")) q = q.Where(p => p.Balance > Tol);
        else if (page.IsFilter("payable")) q = q.Where(p => p.Balance < -Tol);

        // Counted before Skip/Take so that paging does not shrink the total.
        var total = await q.CountAsync(ct);
        // Newest-created last, so a fresh walk-in lands at the bottom of the list.
        var ordered = SortMap.For(q)
                          .Add("name", p => p.Name)
                          .Add("balance", p => p.Balance)
                          .Add("lastActivity", p => p.LastActivityOn)
                          .Apply(q, page.Sort)?.ThenBy(p => p.Id)
                      ?? q.OrderBy(p => p.CreatedAtUtc).ThenBy(p => p.Id);
        // Id breaks ties in every sort, so rows with equal names or balances keep a stable order
        // from page to page.
        var rows = await ordered.Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);

        // A single grouped query covers the whole page instead of one query per party.
        var ids = rows.Select(p => p.Id).ToList();
        var paused = await db.RecurringInvoices.AsNoTracking()
            .Where(r => ids.Contains(r.PartyId) && r.Status == RecurringStatus.Paused)
            .GroupBy(r => r.PartyId)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // A party with no paused plan is missing from the dictionary, so GetValueOrDefault gives
        // it 0.
        return new PagedResult<PartyDto>(rows.Select(p => ToDto(p, paused.GetValueOrDefault(p.Id))).ToList(),
            total, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>
    /// Untracked read. Unlike the list, it counts paused plans with a separate query for this one
    /// party.
    /// </summary>
    public async Task<Result<PartyDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var party = await db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct);
        if (party is null) return Error.NotFound("Party not found.");
        var paused = await db.RecurringInvoices.CountAsync(r => r.PartyId == id && r.Status == RecurringStatus.Paused, ct);
        return ToDto(party, paused);
    }

    /// <summary>
    /// Works in two queries. The first finds raw Phone strings shared by more than one party,
    /// leaving out the walk-in party and blank phones. The second loads those parties oldest first.
    /// Grouping is on Phone exactly as stored, not on PhoneNormalized.
    /// </summary>
    public async Task<IReadOnlyList<DuplicatePhoneGroup>> DuplicatePhonesAsync(CancellationToken ct)
    {
        var phones = await db.Parties.AsNoTracking()
            .Where(p => p.Phone != null && p.Phone != "" && !p.IsSystemWalkIn)
            .GroupBy(p => p.Phone!)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToListAsync(ct);
        // Returning early when no phone repeats avoids the second query.
        if (phones.Count == 0) return [];
        var rows = await db.Parties.AsNoTracking()
            .Where(p => p.Phone != null && phones.Contains(p.Phone) && !p.IsSystemWalkIn)
            .OrderBy(p => p.CreatedAtUtc).ThenBy(p => p.Id)
            .ToListAsync(ct);
        // The first party saved with the number holds it; the later ones are the doubles.
        return rows.GroupBy(p => p.Phone!)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g =>
            {
                // Rows were loaded in creation order, so list[0] is the earliest party saved with
                // this number.
                var list = g.Select(p => new DuplicatePhoneParty(p.Id, p.Name, p.Kind, p.Balance, p.LastActivityOn)).ToList();
                // Groups are ordered by phone using ordinal comparison, which gives the same order
                // regardless of culture.
                return new DuplicatePhoneGroup(g.Key, list[0], list.Skip(1).ToList());
            })
            .ToList();
    }

    /// <summary>
    /// Steps run in this order: validate, check for a phone clash, check credit-limit rights, build
    /// the party, post the opening journal, save. Each early return leaves this method without
    /// saving.
    /// </summary>
    public Task<Result<PartyDto>> CreateAsync(SaveParty input, CancellationToken ct)
        => db.InTransactionAsync<Result<PartyDto>>(async token =>
        {
            var invalid = Validate(input);
            if (invalid is not null) return Error.Validation(invalid);
            var phone = Clean(input.Phone);
            var normalized = PartyPhone.Normalize(phone);
            // Passing null for self means any party, including inactive ones, already holding the
            // normalized number is a clash. A phone that normalizes to null never clashes.
            if (await PhoneTakenAsync(normalized, null, token))
                return Error.Conflict($"A party with phone '{phone}' already exists.");
            // Credit-limit rights are checked only when IsRaise reports a raise from no previous
            // limit.
            if (CreditLimitRights.IsRaise(old: null, @new: input.CreditLimit)
                && !await CreditLimitRights.CanSetAsync(db, user, permissions, token))
                return Error.Forbidden(CreditLimitRights.RefusalMessage, CreditLimitRights.RefusalData);

            // The opening balance and the running balance begin equal, both converted through
            // Money.ToPoisha.
            var party = new Party
            {
                Kind = input.Kind,
                OpeningBalance = Money.ToPoisha(input.OpeningBalance),
                Balance = Money.ToPoisha(input.OpeningBalance),
                IsActive = true,
            };
            // Apply is called after Kind and the balances are set; it writes only the contact and
            // credit fields.
            Apply(party, input, phone, normalized);
            db.Parties.Add(party);
            // As the importer does: the opening balance is the balance, booked against Opening
            // Balance Equity on today's date.
            var posted = await PartyOpeningJournal.PostAsync(journal, party, (await BusinessClock.TodayAsync(db, token)).Date, token);
            // On failure the method returns before SaveChangesAsync, so this method saves neither
            // the party nor any journal.
            if (posted.IsFailure) return posted.Error;
            await db.SaveChangesAsync(token);
            // A brand-new party has no recurring plans, so the paused count is 0 without a query.
            return ToDto(party, 0);
        }, ct);

    /// <summary>
    /// Edits master data on a tracked entity. OpeningBalance and Balance are never written here, so
    /// an edit cannot move what is owed.
    /// </summary>
    public async Task<Result<PartyDto>> UpdateAsync(Guid id, SaveParty input, CancellationToken ct)
    {
        var invalid = Validate(input);
        if (invalid is not null) return Error.Validation(invalid);
        var party = await db.Parties.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (party is null) return Error.NotFound("Party not found.");
        // The walk-in party must stay active and keep its kind. Other fields may still change.
        if (party.IsSystemWalkIn && (!input.IsActive || input.Kind != party.Kind))
            return Error.Validation("The walk-in customer can't be switched off or made a supplier.");

        var phone = Clean(input.Phone);
        var normalized = PartyPhone.Normalize(phone);
        // Passing its own id means a party that keeps its own number does not clash with itself.
        if (await PhoneTakenAsync(normalized, id, ct))
            return Error.Conflict($"A party with phone '{phone}' already exists.");
        // Compares the stored limit with the new one, so lowering or keeping a limit needs no
        // extra right.
        if (CreditLimitRights.IsRaise(party.CreditLimit, input.CreditLimit)
            && !await CreditLimitRights.CanSetAsync(db, user, permissions, ct))
            return Error.Forbidden(CreditLimitRights.RefusalMessage, CreditLimitRights.RefusalData);

        party.Kind = input.Kind;
        party.IsActive = input.IsActive;
        Apply(party, input, phone, normalized);
        await db.SaveChangesAsync(ct);
        // Re-read so that the returned DTO includes the paused plan count.
        return await GetAsync(id, ct);
    }

    /// <summary>
    /// Needs owner or Party.Delete rights. A party with a balance or any linked document is
    /// switched off; otherwise it is removed with its item rates.
    /// </summary>
    public async Task<Result<PartyDeleteResult>> DeleteAsync(Guid id, CancellationToken ct)
    {
        if (!await IsOperatorAsync("Party.Delete", ct))
            return Error.Forbidden("You don't have permission to delete customers or suppliers.");
        var party = await db.Parties.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (party is null) return Error.NotFound("Party not found.");
        if (party.IsSystemWalkIn) return Error.Validation("The walk-in customer can't be deleted.");

        // The balance is tested first, then each table in turn. || stops at the first match, so
        // the queries after it are skipped.
        var history = Math.Abs(party.Balance) > Tol
            || await db.SalesInvoices.AnyAsync(i => i.PartyId == id, ct)
            || await db.Purchases.AnyAsync(p => p.PartyId == id, ct)
            || await db.Payments.AnyAsync(p => p.PartyId == id, ct)
            || await db.SalesReturns.AnyAsync(r => r.PartyId == id, ct)
            || await db.PartyWaivers.AnyAsync(w => w.PartyId == id, ct)
            || await db.Bookings.AnyAsync(b => b.PartyId == id, ct)
            || await db.Appointments.AnyAsync(a => a.PartyId == id, ct);
        if (history)
        {
            // A party with transactions stays on record, switched off.
            party.IsActive = false;
            await db.SaveChangesAsync(ct);
            return new PartyDeleteResult(true);
        }

        // Item rates are removed in the same SaveChangesAsync as the party.
        db.PartyItemRates.RemoveRange(await db.PartyItemRates.Where(r => r.PartyId == id).ToListAsync(ct));
        db.Parties.Remove(party);
        await db.SaveChangesAsync(ct);
        return new PartyDeleteResult(false);
    }

    /// <summary>
    /// Sets the promise date exactly as given, including null. A blank note clears the stored note.
    /// The note is limited to 500 characters after trimming.
    /// </summary>
    public async Task<Result<PartyDto>> SetKhataAsync(Guid id, SetPartyKhata input, CancellationToken ct)
    {
        var party = await db.Parties.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (party is null) return Error.NotFound("Party not found.");
        var note = Clean(input.Note);
        if (note is { Length: > 500 }) return Error.Validation("The note is too long (500 characters at most).");
        party.PromiseDate = input.PromiseDate;
        party.Note = note;
        await db.SaveChangesAsync(ct);
        return await GetAsync(id, ct);
    }

    /// <summary>
    /// Blank inputs become null, so sending empty text clears the address line or city.
    /// </summary>
    public async Task<Result<PartyDto>> SetAddressAsync(Guid id, SetPartyAddress input, CancellationToken ct)
    {
        var party = await db.Parties.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (party is null) return Error.NotFound("Party not found.");
        party.AddressLine = Clean(input.AddressLine);
        party.City = Clean(input.City);
        await db.SaveChangesAsync(ct);
        return await GetAsync(id, ct);
    }

    /// <summary>
    /// When includeVariants is false, only product-level rates (no VariantId) are returned. Rows
    /// are ordered by product, then variant.
    /// </summary>
    public async Task<IReadOnlyList<PartyItemRateDto>> ListItemRatesAsync(Guid partyId, bool includeVariants, CancellationToken ct)
    {
        var q = db.PartyItemRates.AsNoTracking().Where(r => r.PartyId == partyId);
        if (!includeVariants) q = q.Where(r => r.VariantId == null);
        return await q.OrderBy(r => r.ProductId).ThenBy(r => r.VariantId)
            .Select(r => new PartyItemRateDto(r.ProductId, r.VariantId, r.Rate))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Replaces the party's whole rate list: stored rows missing from the input are deleted,
    /// matching rows get the new rate, and new pairs are added. An empty list clears every rate.
    /// All checks run before anything changes.
    /// </summary>
    public async Task<Result> SetItemRatesAsync(Guid partyId, IReadOnlyList<PartyItemRateDto> rates, CancellationToken ct)
    {
        if (!await db.Parties.AnyAsync(p => p.Id == partyId, ct)) return Result.Failure(Error.NotFound("Party not found."));
        if (rates.Any(r => r.Rate < 0)) return Result.Failure(Error.Validation("A rate can't be negative."));
        // A product and variant pair may appear only once, so each stored row matches at most one
        // input.
        if (rates.GroupBy(r => (r.ProductId, r.VariantId)).Any(g => g.Count() > 1))
            return Result.Failure(Error.Validation("An item is listed twice."));

        var existing = await db.PartyItemRates.Where(r => r.PartyId == partyId).ToListAsync(ct);
        // Matches on both ProductId and VariantId. A product-level rate (null VariantId) is kept
        // apart from its variants' rates.
        foreach (var row in existing.Where(e => !rates.Any(r => r.ProductId == e.ProductId && r.VariantId == e.VariantId)))
            db.PartyItemRates.Remove(row);
        foreach (var r in rates)
        {
            var row = existing.FirstOrDefault(e => e.ProductId == r.ProductId && e.VariantId == r.VariantId);
            if (row is null)
                db.PartyItemRates.Add(new PartyItemRate { PartyId = partyId, ProductId = r.ProductId, VariantId = r.VariantId, Rate = r.Rate });
            else
                row.Rate = r.Rate;
        }
        await db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>The tiers a party can be pinned to. Only Wholesale is stored on the party
    /// (<see cref="Party.IsWholesaleBuyer"/>); the others, and no pin, sell at the ordinary rates.</summary>
    private static readonly string[] Tiers = ["Dealer", "Wholesale", "Retail", "MRP"];

    /// <summary>
    /// The tier is matched to the allowed names ignoring case, after trimming. A blank tier clears
    /// the pin. Any tier other than Wholesale sets IsWholesaleBuyer to false.
    /// </summary>
    public async Task<Result<PartyDto>> SetPriceTierAsync(Guid partyId, SetPartyPriceTier input, CancellationToken ct)
    {
        var party = await db.Parties.FirstOrDefaultAsync(p => p.Id == partyId, ct);
        if (party is null) return Error.NotFound("Party not found.");
        var tier = string.IsNullOrWhiteSpace(input.Tier) ? null
            : Tiers.FirstOrDefault(t => string.Equals(t, input.Tier.Trim(), StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(input.Tier) && tier is null)
            return Error.Validation("Pick Dealer, Wholesale, Retail or MRP.");
        party.IsWholesaleBuyer = tier == "Wholesale";
        await db.SaveChangesAsync(ct);
        return await GetAsync(partyId, ct);
    }

    /// <summary>
    /// A null normalized phone short-circuits to false without a query. When self is null, the p.Id
    /// != self test holds for every row.
    /// </summary>
    private async Task<bool> PhoneTakenAsync(string? normalized, Guid? self, CancellationToken ct) =>
        normalized is not null
        && await db.Parties.AnyAsync(p => p.PhoneNormalized == normalized && p.Id != self, ct);

    /// <summary>
    /// The owner of the current business passes without holding the named permission.
    /// </summary>
    private async Task<bool> IsOperatorAsync(string permission, CancellationToken ct)
    {
        var owner = await db.Businesses.AsNoTracking()
            .Where(b => b.Id == db.CurrentBusinessId).Select(b => b.OwnerUserId).FirstOrDefaultAsync(ct);
        return user.UserId == owner || await permissions.HasAsync(permission, ct);
    }

    /// <summary>
    /// Returns the first failing message, or null when the input is acceptable. The length limits
    /// apply to trimmed values, so surrounding spaces do not count.
    /// </summary>
    private static string? Validate(SaveParty i)
    {
        if (string.IsNullOrWhiteSpace(i.Name)) return "Name is required.";
        if (i.Name.Trim().Length > 200) return "The name is too long.";
        if (!Enum.IsDefined(i.Kind)) return "Unknown party type.";
        // For nullable values, "is < 0" is false on null, so an empty credit limit or term is
        // accepted.
        if (i.CreditLimit is < 0) return "Credit limit cannot be negative.";
        if (i.PaymentTermDays is < 0) return "Payment term days cannot be negative.";
        if (Clean(i.Phone) is { Length: > 32 } || Clean(i.WhatsApp) is { Length: > 32 }) return "The phone number is too long.";
        return null;
    }

    /// <summary>
    /// Writes only the shared contact and credit fields. Kind, IsActive and the balances are set by
    /// the callers.
    /// </summary>
    private static void Apply(Party p, SaveParty i, string? phone, string? normalized)
    {
        p.Name = i.Name.Trim();
        p.Phone = phone;
        p.PhoneNormalized = normalized;
        p.WhatsApp = Clean(i.WhatsApp);
        p.Email = Clean(i.Email);
        p.AddressLine = Clean(i.AddressLine);
        p.City = Clean(i.City);
        p.TaxId = Clean(i.TaxId);
        p.CreditLimit = i.CreditLimit;
        p.PaymentTermDays = i.PaymentTermDays;
        p.PhotoUrl = Clean(i.PhotoUrl);
    }

    /// <summary>
    /// Whitespace-only and null both become null; anything else is trimmed.
    /// </summary>
    private static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// The paused plan count comes from the caller, because Party itself does not hold it.
    /// </summary>
    internal static PartyDto ToDto(Party p, int pausedPlans) => new(
        p.Id, p.Name, p.Kind, p.Phone, p.Email, p.AddressLine, p.CreditLimit, p.PaymentTermDays, p.Balance,
        p.IsSystemWalkIn, p.IsActive, p.PhotoUrl, p.RewardPoints, p.PromiseDate, p.Note, p.IsWholesaleBuyer,
        p.WhatsApp, p.City, p.TaxId, pausedPlans, p.LastActivityOn);
}
