/*
 * Keeps letters of credit for foreign-currency purchases. It opens them, edits their expiry and
 * notes, marks them shipped, and records margin, retirement and charge steps. It also cancels
 * single steps or a whole letter, and links supplier bills to a letter. Every write runs inside
 * UnitOfWork.InTransactionAsync and first checks the foreign-currency setting through OnAsync. All
 * writes except opening then lock and load the letter through LockAndLoadAsync. Money steps move
 * the resolved account's CurrentBalance and post a journal, while retirement goes through
 * PaymentService instead. Each write returns the letter rebuilt by ToDtoAsync, and MarginHeld
 * rises with a margin payment, falls by the share released at retirement and comes back when a
 * step is undone.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using DocumentStatus = BusinessPlatform.Domain.Enums.DocumentStatus;
using LcStatus = BusinessPlatform.Domain.Purchases.LcStatus;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Opens, tracks and retires <see cref="LetterOfCredit"/>s.</summary>
public sealed partial class LetterOfCreditService : ILetterOfCreditService
{
    /// <summary>
    /// Forbidden result returned by each write operation when OnAsync says the setting is off;
    /// listing and reading a letter do not check the setting.
    /// </summary>
    private static readonly Error Off = Error.Forbidden(
        "Foreign-currency purchases and letters of credit are switched off for this business. " +
        "Turn them on in Settings.");

    /// <summary>
    /// Cap for notes, step notes and cancel reasons. Clip either rejects a longer text or cuts it
    /// to this length, depending on its trim flag.
    /// </summary>
    private const int NoteMax = 500;
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly IJournalService _journal;
    private readonly IBranchAccess _branch;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Used for the retirement payment and for cancelling that payment when a retirement step is
    /// undone.
    /// </summary>
    private readonly PaymentService _payments;

    public LetterOfCreditService(
        AppDbContext db,
        INumberingService numbering,
        IJournalService journal,
        IBranchAccess branch,
        ISettingsService settings,
        PaymentService payments)
    {
        _db = db;
        _numbering = numbering;
        _journal = journal;
        _branch = branch;
        _settings = settings;
        _payments = payments;
    }

    /// <summary>
    /// Reads the settings on every call, so a change takes effect at once. Only a value of true
    /// turns the letter operations on.
    /// </summary>
    private async Task<bool> OnAsync(CancellationToken ct)
        => (await _settings.GetAsync(ct)).EnableForeignCurrency == true;

    /// <summary>
    /// Returns one page of letters with their supplier names. Two extra grouped queries then add
    /// the retired foreign amount and the live bill count, but only for the letters on that page.
    /// </summary>
    public async Task<PagedResult<LcListItem>> ListAsync(
        PageRequest page, LcStatus? status, Guid? supplierId, CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);

        // A null FilterBranchId lets every branch through; otherwise only the user's branch is
        // listed.
        var letters = _db.LettersOfCredit.AsNoTracking()
            .Where(l => access.FilterBranchId == null || l.BranchId == access.FilterBranchId);

        // An inner join, so a letter whose supplier has no row in PartiesForDocuments is left out
        // of both the rows and the total.
        var query = letters.Join(
            _db.PartiesForDocuments.AsNoTracking(),
            lc => lc.SupplierId,
            p => p.Id,
            (lc, p) => new { lc, Supplier = p.Name });

        if (status is { } s) query = query.Where(x => (int)x.lc.Status == (int)s);
        if (supplierId is { } sid) query = query.Where(x => x.lc.SupplierId == sid);
        // The "open" filter covers both Opened and Shipped, the two statuses in which margin,
        // retirement and new bills are still accepted.
        if (page.IsFilter("open"))
            query = query.Where(x => x.lc.Status == LcStatus.Opened || x.lc.Status == LcStatus.Shipped);

        // Each search term adds its own Where, so a row must match every term in either its number
        // or its supplier name; backslash is the ILike escape character.
        if (!string.IsNullOrWhiteSpace(page.Search))
            foreach (var pat in SearchTerms.Patterns(page.Search))
                query = query.Where(x => EF.Functions.ILike(x.lc.Number, pat, "\\")
                                      || EF.Functions.ILike(x.Supplier, pat, "\\"));

        // Both date bounds are inclusive and apply to OpenedOn, not to the shipping or retirement
        // dates.
        if (page.From is { } from) query = query.Where(x => x.lc.OpenedOn >= from);
        if (page.To is { } to) query = query.Where(x => x.lc.OpenedOn <= to);

        // Counted before sorting and paging, so the total covers every filtered row, not just the
        // page.
        var total = await query.CountAsync(ct);
        // A recognised sort key is followed by newest opening date as a tie-break. When Apply
        // gives null, the list falls back to newest opening date first.
        var ordered = SortMap.For(query)
            .Add("date", x => x.lc.OpenedOn)
            .Add("number", x => x.lc.Number)
            .Add("supplier", x => x.Supplier)
            .Add("amount", x => x.lc.AmountFc)
            .Add("status", x => x.lc.Status)
            .Apply(query, page.Sort)?.ThenByDescending(x => x.lc.OpenedOn)
            ?? query.OrderByDescending(x => x.lc.OpenedOn);

        // Creation time and number as final tie-breaks keep the order stable, so Skip and Take
        // don't repeat or drop rows between pages.
        var rows = await ordered.ThenByDescending(x => x.lc.CreatedAtUtc).ThenByDescending(x => x.lc.Number)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .ToListAsync(ct);

        // Only this page's ids feed the two follow-up queries, which keeps them small whatever the
        // total.
        var ids = rows.Select(r => r.lc.Id).ToList();

        // Sums the foreign amount of live Retire steps per letter, counting a null amount as zero.
        // A letter with no retirement is absent here, and GetValueOrDefault turns that into 0.
        var retired = (await _db.LetterOfCreditSteps.AsNoTracking()
            .Where(t => ids.Contains(t.LetterOfCreditId)
                     && t.Kind == LcStepKind.Retire && !t.IsCancelled)
            .GroupBy(t => t.LetterOfCreditId)
            .Select(g => new { g.Key, Fc = g.Sum(t => t.ForeignAmount ?? 0m) })
            .ToListAsync(ct))
            .ToDictionary(x => x.Key, x => x.Fc);

        // Counts the bills under each letter that aren't cancelled; letters without bills fall
        // back to 0 the same way.
        var bills = (await _db.Purchases.AsNoTracking()
            .Where(p => p.LetterOfCreditId != null && ids.Contains(p.LetterOfCreditId.Value)
                     && p.Status != DocumentStatus.Cancelled)
            .GroupBy(p => p.LetterOfCreditId!.Value)
            .Select(g => new { g.Key, N = g.Count() })
            .ToListAsync(ct))
            .ToDictionary(x => x.Key, x => x.N);

        return new PagedResult<LcListItem>(
            rows.Select(r => new LcListItem(
                    r.lc.Id, r.lc.Number, r.lc.SupplierId, r.Supplier, r.lc.Currency,
                    r.lc.AmountFc, r.lc.MarginPercent, r.lc.MarginHeld, r.lc.OpenedOn, r.lc.ExpiryOn,
                    r.lc.Status,
                    retired.GetValueOrDefault(r.lc.Id),
                    bills.GetValueOrDefault(r.lc.Id),
                    r.lc.CreatedAtUtc))
                .ToList(),
            total, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>
    /// Loads the letter untracked with its steps and returns NotFound when no row matches the id.
    /// </summary>
    public async Task<Result<LcDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var lc = await _db.LettersOfCredit.AsNoTracking()
            .Include(l => l.Steps)
            .FirstOrDefaultAsync(l => l.Id == id, ct);

        return lc is null
            ? Error.NotFound("Letter of credit not found.")
            : Result.Success(await ToDtoAsync(lc, ct));
    }

    /// <summary>
    /// Builds the full view of a letter: supplier and bank names, every linked bill, the step
    /// timeline, and flags that say which actions the letter accepts. It is called with tracked and
    /// untracked letters alike and only reads the database.
    /// </summary>
    private async Task<LcDto> ToDtoAsync(LetterOfCredit lc, CancellationToken ct)
    {
        // A supplier missing from PartiesForDocuments shows as an empty name rather than failing.
        var supplier = await _db.PartiesForDocuments.AsNoTracking()
                           .Where(p => p.Id == lc.SupplierId).Select(p => p.Name).FirstOrDefaultAsync(ct) ?? "";
        // Query filters are bypassed, but the business id keeps the lookup inside the letter's own
        // business; the bank name is null when no account matches.
        var bank = await _db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters()
                       .Where(a => a.BusinessId == lc.BusinessId && a.Id == lc.BankAccountId)
                       .Select(a => a.Name).FirstOrDefaultAsync(ct);

        // Unlike the list's count, this includes cancelled bills, so the view shows every bill
        // still pointing at the letter.
        var bills = await _db.Purchases.AsNoTracking()
            .Where(p => p.LetterOfCreditId == lc.Id)
            .OrderBy(p => p.Date).ThenBy(p => p.Number)
            .ToListAsync(ct);
        // A bill with no foreign total shows 0 there.
        var billDtos = bills.Select(p => new LcBillDto(p.Id, p.Number, p.Date, p.Status,
                p.ForeignTotal ?? 0, p.ForeignPaid, p.GrandTotal, p.PaidAmount, p.ForeignOpen))
            .ToList();
        // Lets each step show the number of the bill it paid. A step whose bill is no longer
        // linked gets a null number from GetValueOrDefault.
        var billNumbers = billDtos.ToDictionary(b => b.PurchaseId, b => b.Number);

        // A cancelled step is a step that never happened; it stays in the timeline but doesn't earn or cost
        // anything, and it doesn't count towards the money in and out.
        var live = lc.Steps.Where(s => !s.IsCancelled).ToList();
        // Foreign amount paid out so far, from live retirements only.
        var retired = live.Where(s => s.Kind == LcStepKind.Retire).Sum(s => s.ForeignAmount ?? 0m);

        // Opened and Shipped are the two statuses in which the letter still takes steps.
        var opened = lc.Status is LcStatus.Opened or LcStatus.Shipped;
        // Mirrors PayMarginCoreAsync, which refuses a second live margin step.
        var canMargin = opened && live.All(s => s.Kind != LcStepKind.Margin);
        // Drives both the per-step cancel flag for margins and CanCharge.
        var hasRetirement = live.Any(s => s.Kind == LcStepKind.Retire);

        // Timeline in date order, with creation time breaking ties on the same day. The last flag
        // marks a step as cancellable when it is live and the letter isn't cancelled. A margin is
        // also not cancellable once a live retirement exists, the same rule CancelStepCoreAsync
        // enforces.
        var steps = lc.Steps
            .OrderBy(s => s.Date).ThenBy(s => s.CreatedAtUtc)
            .Select(s => new LcStepDto(s.Id, s.Number, s.Kind, s.Date,
                s.Amount, s.ForeignAmount, s.ExchangeRate, s.FxDifference,
                s.PurchaseId, s.PurchaseId is { } b ? billNumbers.GetValueOrDefault(b) : null, s.PaymentId,
                s.MarginUsed, s.Note, s.IsCancelled,
                !s.IsCancelled && lc.Status is not LcStatus.Cancelled
                 && !(s.Kind == LcStepKind.Margin && hasRetirement)))
            .ToList();

        // CanRetire needs an open letter and at least one live bill with more than half a cent
        // still open in foreign currency. CanPayMargin also needs a margin percent above zero.
        return new LcDto(
            lc.Id, lc.Number, lc.BankAccountId, bank, lc.SupplierId, supplier,
            lc.Currency, lc.AmountFc, lc.MarginPercent, lc.OpenedOn, lc.ExpiryOn,
            lc.Status, lc.ShippedOn, lc.RetiredOn, lc.MarginHeld, lc.Notes,
            retired, lc.CreatedAtUtc, steps, billDtos,
            CanShip: lc.Status == LcStatus.Opened,
            CanPayMargin: canMargin && canMargin && lc.MarginPercent > 0,
            CanRetire: opened && billDtos.Any(b => b.Status != DocumentStatus.Cancelled && b.ForeignOpen > 0.005m),
            CanCancel: lc.Status != LcStatus.Cancelled,
            CanCharge: opened && !hasRetirement);
    }

    // ── create / edit ──────────────────────────────────────────────────────────────

    public Task<Result<LcDto>> OpenAsync(OpenLc input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => OpenCoreAsync(input, token), ct);

    /// <summary>
    /// Validates the input and creates the letter in Opened status with no steps. A request
    /// carrying a ClientRef that already made a letter returns that letter instead.
    /// </summary>
    private async Task<Result<LcDto>> OpenCoreAsync(OpenLc input, CancellationToken ct)
    {
        if (!await OnAsync(ct)) return Off;
        if (input.ClientRef is { } key)
        {
            // Locking on the client key makes a retry wait for the first request's transaction. It
            // then sees the committed letter rather than creating a second one.
            await UnitOfWork.LockDocumentAsync(_db, "client-ref", key, ct);
            var again = await _db.LettersOfCredit.AsNoTracking().Include(l => l.Steps).FirstOrDefaultAsync(l => l.ClientRef == key, ct);
            if (again is not null) return Result.Success(await ToDtoAsync(again, ct));
        }

        // The number is trimmed before its length is checked; it must be 1 to 50 characters.
        var number = input.Number?.Trim();
        if (string.IsNullOrEmpty(number) || number.Length > 50) return Error.Validation("Enter the LC number the bank gave (up to 50 characters).");
        // Trimmed and upper-cased before the length check, so " usd" is accepted and stored as
        // "USD".
        var currency = input.Currency?.Trim().ToUpperInvariant();
        if (currency is not { Length: 3 }) return Error.Validation("Enter the LC's currency as a 3-letter code, e.g. USD.");
        if (input.AmountFc <= 0) return Error.Validation("The LC amount must be more than zero.");
        // Both ends are allowed: 0% means no margin is ever paid, and 100% is the whole amount.
        if (input.MarginPercent is < 0 or > 100) return Error.Validation("The margin must be from 0% to 100%.");
        // Expiry is optional and may fall on the opening day itself.
        if (input.ExpiryOn is { } e && e < input.OpenedOn) return Error.Validation("The LC can't expire before it was opened.");
        // Without trim, a note longer than NoteMax is rejected rather than cut.
        var (notes, noteError) = Clip(input.Notes);
        if (noteError is { } error) return error;

        var bank = await _db.FinancialAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == input.BankAccountId, ct);
        // Only an account of type Bank can carry a letter.
        if (bank is null || bank.Type != FinancialAccountType.Bank) return Error.Validation("Pick the bank account the LC is opened through.");
        var supplier = await _db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == input.SupplierId, ct);
        // Only parties of kind Customer are refused, so every other kind is accepted as the
        // supplier.
        if (supplier is null || supplier.Kind == PartyKind.Customer) return Error.Validation("Pick the supplier the LC pays.");
        // Checked against the letters this context can see, before anything is added.
        if (await _db.LettersOfCredit.AnyAsync(l => l.Number == number, ct))
            return Error.Conflict($"LC {number} is already recorded.");
        // The letter's branch comes from the bank account it is opened through; a branch refusal
        // is returned as is.
        var branch = await _branch.PostThroughAccountAsync(bank.Id, ct);
        if (branch.IsFailure) return branch.Error;

        var lc = new LetterOfCredit
        {
            Number = number,
            BankAccountId = bank.Id,
            SupplierId = supplier.Id,
            BranchId = branch.Value,
            Currency = currency,
            AmountFc = input.AmountFc,
            MarginPercent = input.MarginPercent,
            OpenedOn = input.OpenedOn,
            ExpiryOn = input.ExpiryOn,
            Notes = notes,
            ClientRef = input.ClientRef,
            Status = LcStatus.Opened,
        };
        // Saved before the view is built, so ToDtoAsync reads a stored letter with an empty step
        // list.
        _db.LettersOfCredit.Add(lc);
        await _db.SaveChangesAsync(ct);
        return Result.Success(await ToDtoAsync(lc, ct));
    }

    /// <summary>Saves a step with its letter, refusing when someone else changed the letter meanwhile.</summary>
    private async Task<Result<LcDto>> SaveAsync(LetterOfCredit lc, LetterOfCreditStep step, CancellationToken ct)
    {
        // Shared by the margin, retirement, charge and step-cancel paths. When another change to
        // the letter is detected, the error names both the letter and the step.
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            $"LC {lc.Number} was changed by someone else while {step.Number} was being recorded, so nothing was saved. Reload it and try again.", ct);
        return saved.IsFailure ? saved.Error : Result.Success(await ToDtoAsync(lc, ct));
    }

    /// <summary>Only the expiry date and the notes of a letter can be changed, and not once it is cancelled.</summary>
    public Task<Result<LcDto>> UpdateAsync(Guid id, UpdateLc input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            // The settings check and note check come before the lock, so bad input fails without
            // waiting on other writers.
            if (!await OnAsync(token)) return Off;

            var (notes, noteError) = Clip(input.Notes);
            if (noteError is { } error) return error;

            var loaded = await LockAndLoadAsync(id, token);
            if (loaded.IsFailure) return loaded.Error;
            var lc = loaded.Value;

            // Retired letters can still be edited; only cancelled ones are refused.
            if (lc.Status == LcStatus.Cancelled)
                return Error.Conflict($"LC {lc.Number} is cancelled.");
            // The new expiry is checked against the stored opening date, which can't change.
            if (input.ExpiryOn is { } e && e < lc.OpenedOn)
                return Error.Validation("The LC can't expire before it was opened.");

            // Both fields are replaced outright: a null expiry or an empty note clears the stored
            // value.
            lc.ExpiryOn = input.ExpiryOn;
            lc.Notes = notes;
            await _db.SaveChangesAsync(token);
            return Result.Success(await ToDtoAsync(lc, token));
        }, ct);

    /// <summary>The supplier has the goods, so the bank can now be asked for them to be released.</summary>
    public Task<Result<LcDto>> ShipAsync(Guid id, DateOnly? on, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            if (!await OnAsync(token)) return Off;

            var b = await LockAndLoadAsync(id, token);
            if (b.IsFailure) return b.Error;
            var lc = b.Value;

            // Only an Opened letter can be shipped; a second call on a Shipped letter is a
            // conflict.
            if (lc.Status != LcStatus.Opened)
                return Error.Conflict($"LC {lc.Number} is {lc.Status.ToString().ToLowerInvariant()}, not waiting for shipment.");

            lc.Status = LcStatus.Shipped;
            // With no date given, the first item of BusinessClock.TodayAsync, the business's own
            // today, is used.
            lc.ShippedOn = on ?? (await BusinessClock.TodayAsync(_db, token)).Item1;
            await _db.SaveChangesAsync(token);
            return Result.Success(await ToDtoAsync(lc, token));
        }, ct);

    // ── steps ──────────────────────────────────────────────────────────────────────

    /// <summary>Set taka aside for the letter: the bank keeps this much in our account on our say-so. The taka
    /// come out of the chosen account and sit in a Margin with Bank account (an asset — the bank owes us the
    /// cash back) until the letter is retired, when the supplier pays out of that margin instead of out of the
    /// account.</summary>
    public Task<Result<LcDto>> PayMarginAsync(Guid id, PayLcMargin input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => PayMarginCoreAsync(id, input, token), ct);

    /// <summary>
    /// Records the one live margin payment for a letter. Its taka amount comes from the letter's
    /// foreign amount, margin percent and the given rate. It moves that amount from the bank
    /// account's balance and ledger into the margin-with-bank asset account and raises MarginHeld.
    /// </summary>
    private async Task<Result<LcDto>> PayMarginCoreAsync(Guid id, PayLcMargin input, CancellationToken ct)
    {
        if (!await OnAsync(ct)) return Off;

        var (note, noteError) = Clip(input.Note);
        if (noteError is { } error) return error;

        // The rate is normalised by ForeignCurrencyMath, and anything at or below zero is refused.
        var rate = ForeignCurrencyMath.Rate(input.Rate);
        if (rate <= 0) return Error.Validation("Enter the exchange rate the margin is worked out at.");

        var loaded = await LockAndLoadAsync(id, ct);
        if (loaded.IsFailure) return loaded.Error;
        var lc = loaded.Value;

        // Checked after the letter lock, so a resent request finds the step its first attempt
        // committed.
        if (await Replay(lc, input.ClientRef, ct) is { } replayed)
            return replayed;

        if (lc.Status is not (LcStatus.Opened or LcStatus.Shipped))
            return Error.Conflict($"LC {lc.Number} is {lc.Status.ToString().ToLowerInvariant()}.");
        // Only one live margin step may exist; a cancelled one doesn't count, which lets the
        // margin be paid again after cancelling.
        if (lc.Steps.Any(s => s.Kind == LcStepKind.Margin && !s.IsCancelled))
            return Error.Conflict(
                $"The margin of LC {lc.Number} is already paid. Cancel that step first to pay it again.");
        if (input.Date < lc.OpenedOn)
            return Error.Validation(
                $"The margin can't be paid before the LC was opened ({lc.OpenedOn:yyyy-MM-dd}).");

        // A 0% margin gives 0 here and is refused on the next line.
        var margin = ForeignCurrencyMath.Margin(lc.AmountFc, lc.MarginPercent, rate);
        if (margin <= 0) return Error.Validation("This LC has no margin to pay (0 percent).");

        // A rate far from the one on the earliest bill under the letter has to be confirmed first.
        if (await _db.Purchases.AsNoTracking()
                .Where(p => p.LetterOfCreditId == lc.Id
                         && p.Status != DocumentStatus.Cancelled
                         && p.ExchangeRate != null)
                .OrderBy(p => p.Date)
                .Select(p => p.ExchangeRate)
                .FirstOrDefaultAsync(ct) is { } lockedRate
            && !input.ConfirmRate
            && ForeignCurrencyMath.IsOutsideRateBand(rate, lockedRate))
            return PaymentService.RateNeedsConfirming(rate, lockedRate);

        // The letter's own bank account, resolved under the branch rules used for posting.
        var account = await FinancialAccountResolver.ResolveForPostingAsync(
            _db, _branch, lc.BankAccountId, ct);
        if (account.IsFailure) return account.Error;

        // Amount is in taka; a margin step has no foreign amount of its own.
        var step = new LetterOfCreditStep
        {
            LetterOfCreditId = lc.Id,
            Kind = LcStepKind.Margin,
            Date = input.Date,
            Amount = margin,
            ExchangeRate = rate,
            Number = await _numbering.NextAsync("LCS", input.Date, ct),
            Note = note,
            ClientRef = input.ClientRef,
        };
        // Added to the letter's collection so ToDtoAsync shows it, and to the set so it is
        // inserted on save.
        lc.Steps.Add(step);
        _db.LetterOfCreditSteps.Add(step);

        // The money leaves, but not for good: it sits in the Margin with Bank account until the letter is
        // retired. The business account and that ledger move together or neither does.
        account.Value.CurrentBalance -= margin;
        // Debits the margin-with-bank asset account and credits the bank account's ledger. The
        // step id is the journal source, and ReverseBySourceIdAsync is given that id when the step
        // is undone.
        var marginAccount = await PaymentService.LcMarginAccountAsync(_journal, ct);
        var posted = await _journal.PostAsync(
            input.Date, JournalSource.Manual, null, step.Id,
            $"LC margin {step.Number} ({lc.Number})",
            new[]
            {
                new JournalLineInput(marginAccount, margin, 0m,
                    Memo: $"Margin held by the bank for LC {lc.Number}"),
                new JournalLineInput(account.Value.LedgerAccountId, 0m, margin,
                    Memo: $"Margin for LC {lc.Number}"),
            },
            ct);
        if (posted.IsFailure) return posted.Error;

        // Raised only after the journal posted; the retirement and undo paths lower it again.
        lc.MarginHeld += margin;

        return await SaveAsync(lc, step, ct);
    }

    /// <summary>The supplier is paid, the goods are ours, and the letter closes. The taka go from the bank to the
    /// supplier through a foreign-currency payment allocated to the bill — which is what actually clears it.</summary>
    public Task<Result<LcDto>> RetireAsync(Guid id, RetireLc input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => RetireCoreAsync(id, input, token), ct);

    /// <summary>
    /// Pays one bill under the letter through a foreign-currency payment and releases part or all
    /// of the held margin. It records a Retire step and moves the letter to Retired when nothing is
    /// left open, otherwise to Shipped.
    /// </summary>
    private async Task<Result<LcDto>> RetireCoreAsync(Guid id, RetireLc input, CancellationToken ct)
    {
        if (!await OnAsync(ct)) return Off;

        var (note, noteError) = Clip(input.Note);
        if (noteError is { } error) return error;

        // The foreign amount is rounded to two places before its check, so a value that rounds to
        // zero is refused.
        var fc = ForeignCurrencyMath.Round2(input.ForeignAmount);
        var rate = ForeignCurrencyMath.Rate(input.Rate);
        if (fc <= 0)
            return Error.Validation("Enter the amount the bank paid the supplier.");
        if (rate <= 0) return Error.Validation("Enter the rate the bank charged.");

        var loaded = await LockAndLoadAsync(id, ct);
        if (loaded.IsFailure) return loaded.Error;
        var lc = loaded.Value;

        if (await Replay(lc, input.ClientRef, ct) is { } replayed)
            return replayed;

        if (lc.Status is not (LcStatus.Opened or LcStatus.Shipped))
            return Error.Conflict($"LC {lc.Number} is {lc.Status.ToString().ToLowerInvariant()}.");
        if (input.Date < lc.OpenedOn)
            return Error.Validation(
                $"The retirement can't be before the LC was opened ({lc.OpenedOn:yyyy-MM-dd}).");

        // Only live bills under this letter; the chosen bill must be one of them.
        var bills = await _db.Purchases.AsNoTracking()
            .Where(p => p.LetterOfCreditId == lc.Id && p.Status != DocumentStatus.Cancelled)
            .ToListAsync(ct);
        var bill = bills.FirstOrDefault(b => b.Id == input.PurchaseId);
        if (bill is null)
            return Error.Validation("That bill is not under this LC. Link it to the LC first.");
        if (bill.Currency != lc.Currency)
            return Error.Validation($"Bill {bill.Number} is not in {lc.Currency}.");

        // When this is the last of the letter, the whole margin comes back with it; otherwise only this
        // shipment's share of it.
        var settles = bills.All(b => b.ForeignOpen - (b.Id == bill.Id ? fc : 0m) <= 0.005m);

        // Taka actually paid as margin, from live margin steps only.
        var marginPaid = lc.Steps.Where(s => s.Kind == LcStepKind.Margin && !s.IsCancelled)
            .Sum(s => s.Amount);
        // A settling retirement releases all that is still held. Otherwise the share is marginPaid
        // × fc ÷ AmountFc, rounded and capped at MarginHeld. With AmountFc 10,000, margin paid
        // 110,000 taka and fc 4,000, that is 44,000, or less if less is held.
        var released = settles
            ? lc.MarginHeld
            : Math.Min(lc.MarginHeld,
                ForeignCurrencyMath.Round2(marginPaid * fc / lc.AmountFc));

        // An optional loan account must exist, be active and be a liability. Receivable, payable
        // and tax control accounts are refused.
        Guid? loanId = null;
        if (input.LoanAccountId is { } requestedLoanId)
        {
            var loan = await _db.Accounts.AsNoTracking()
                .Where(a => a.Id == requestedLoanId)
                .Select(a => new { a.Id, a.Type, a.ControlType, a.IsActive, a.Name })
                .FirstOrDefaultAsync(ct);
            if (loan is null || !loan.IsActive)
                return Error.Validation("The loan account was not found.");
            if (loan.Type != AccountType.Liability
                || loan.ControlType is ControlAccountType.AccountsReceivable or ControlAccountType.AccountsPayable
                                       or ControlAccountType.OutputTax or ControlAccountType.InputTax)
                return Error.Validation($"'{loan.Name}' is not a loan or liability account that can finance an LC.");
            loanId = loan.Id;
        }

        // The taka amount and the allocation amount are 0, with the foreign amount and rate given
        // separately. The bill, foreign amount, rate, margin released and loan go alongside in
        // LcRetirement, and any failure, including an unconfirmed rate, is returned as is.
        var paid = await _payments.CreateForLcRetirementAsync(
            new CreatePayment(
                PaymentDirection.Out, lc.BankAccountId, PaymentMethod.Bank, input.Date, 0m,
                PartyId: lc.SupplierId,
                Reference: $"LC {lc.Number}",
                Note: note ?? $"LC {lc.Number} retired",
                Allocations: [new PaymentAllocationInput(AllocationTargetType.Purchase, bill.Id, 0m)],
                ForeignAmount: fc,
                ExchangeRate: rate,
                ConfirmRate: input.ConfirmRate),
            new LcRetirement(bill.Id, fc, rate, released, loanId),
            ct);
        if (paid.IsFailure) return paid.Error;

        // Reads back the payment created in this transaction to copy its exchange difference onto
        // the step.
        var fx = (await _db.Payments.AsNoTracking().Where(p => p.Id == paid.Value.Id)
                .Select(p => new { p.FxDifference, p.ForeignAmount })
                .FirstAsync(ct));

        // Taka value of the paid foreign amount at the retirement rate, stored as the step's
        // amount.
        var goods = ForeignCurrencyMath.ToTaka(fc, rate);
        // PaymentId lets UndoStepAsync cancel through the payment, and MarginUsed tells it how
        // much margin to put back.
        var step = new LetterOfCreditStep
        {
            LetterOfCreditId = lc.Id,
            Kind = LcStepKind.Retire,
            Date = input.Date,
            Amount = goods,
            ForeignAmount = fc,
            ExchangeRate = rate,
            FxDifference = fx.FxDifference,
            PurchaseId = bill.Id,
            PaymentId = paid.Value.Id,
            LoanAccountId = loanId,
            MarginUsed = released,
            Number = await _numbering.NextAsync("LCS", input.Date, ct),
            Note = note,
            ClientRef = input.ClientRef,
        };
        lc.Steps.Add(step);
        _db.LetterOfCreditSteps.Add(step);

        // Lowered by exactly what this step released, so undoing it can add MarginUsed back.
        lc.MarginHeld -= released;

        // When nothing of the LC is left to settle and every goods bill against it has been paid, the letter is
        // done; otherwise it's the current shipment that's closed out.
        if (settles)
        {
            // RetiredOn is the date of the settling retirement.
            lc.Status = LcStatus.Retired;
            lc.RetiredOn = input.Date;
        }
        else if (lc.Status == LcStatus.Opened)
        {
            // A supplier who's handed over goods without the margin leaving for the bank has still shipped.
            lc.Status = LcStatus.Shipped;
            // An earlier shipping date is kept; this date is used only if none was set.
            lc.ShippedOn ??= input.Date;
        }

        return await SaveAsync(lc, step, ct);
    }

    /// <summary>Anything else the bank, courier or port took out.</summary>
    public Task<Result<LcDto>> ChargeAsync(Guid id, AddLcCharge input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => ChargeCoreAsync(id, input, token), ct);

    /// <summary>
    /// Records a taka charge against the letter by taking it out of the bank account into the Bank
    /// Charges expense account.
    /// </summary>
    private async Task<Result<LcDto>> ChargeCoreAsync(Guid id, AddLcCharge input, CancellationToken ct)
    {
        if (!await OnAsync(ct)) return Off;

        var (note, noteError) = Clip(input.Note);
        if (noteError is { } error) return error;

        // Taka only, rounded to two places; zero or less after rounding is refused.
        var amount = ForeignCurrencyMath.Round2(input.Amount);
        if (amount <= 0) return Error.Validation("Enter the charge in taka.");

        var loaded = await LockAndLoadAsync(id, ct);
        if (loaded.IsFailure) return loaded.Error;
        var lc = loaded.Value;

        if (await Replay(lc, input.ClientRef, ct) is { } replayed)
            return replayed;

        // Unlike margin and retirement, a charge is accepted on a Retired letter too; only
        // cancelled letters refuse it.
        if (lc.Status == LcStatus.Cancelled)
            return Error.Conflict($"LC {lc.Number} is cancelled.");
        if (input.Date < lc.OpenedOn)
            return Error.Validation(
                $"A charge can't be dated before the LC was opened ({lc.OpenedOn:yyyy-MM-dd}).");

        var account = await FinancialAccountResolver.ResolveForPostingAsync(
            _db, _branch, lc.BankAccountId, ct);
        if (account.IsFailure) return account.Error;

        var step = new LetterOfCreditStep
        {
            LetterOfCreditId = lc.Id,
            Kind = LcStepKind.Charge,
            Date = input.Date,
            Amount = amount,
            Number = await _numbering.NextAsync("LCS", input.Date, ct),
            Note = note,
            ClientRef = input.ClientRef,
        };
        lc.Steps.Add(step);
        _db.LetterOfCreditSteps.Add(step);

        // A charge only ever comes out of the business account, with an expense on the other side.
        account.Value.CurrentBalance -= amount;
        // The 6700 Bank Charges expense account from EnsureAccountByCodeAsync. It is debited
        // against the bank account's ledger, and the step id is again the journal source for a
        // later reversal.
        var charges = await _journal.EnsureAccountByCodeAsync(
            "6700", "Bank Charges", AccountType.Expense, NormalBalance.Debit, ControlAccountType.None, ct);
        var posted = await _journal.PostAsync(
            input.Date, JournalSource.Manual, null, step.Id,
            $"LC charge {step.Number} ({lc.Number})",
            new[]
            {
                new JournalLineInput(charges, amount, 0m, Memo: $"Bank charge on LC {lc.Number}"),
                new JournalLineInput(account.Value.LedgerAccountId, 0m, amount,
                    Memo: $"Bank charge on LC {lc.Number}"),
            },
            ct);
        if (posted.IsFailure) return posted.Error;

        return await SaveAsync(lc, step, ct);
    }

    public Task<Result<LcDto>> CancelStepAsync(Guid id, Guid stepId, CancelDocument input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => CancelStepCoreAsync(id, stepId, input, token), ct);

    /// <summary>
    /// Undoes one live step of the letter after its checks pass, marks it cancelled and saves under
    /// the concurrency guard.
    /// </summary>
    private async Task<Result<LcDto>> CancelStepCoreAsync(
        Guid id, Guid stepId, CancelDocument input, CancellationToken ct)
    {
        if (!await OnAsync(ct)) return Off;

        var loaded = await LockAndLoadAsync(id, ct);
        if (loaded.IsFailure) return loaded.Error;
        var lc = loaded.Value;

        // Only steps of the loaded letter are searched, so a step id from another letter is
        // NotFound.
        var step = lc.Steps.FirstOrDefault(s => s.Id == stepId);
        if (step is null) return Error.NotFound("That step was not found on this LC.");
        if (step.IsCancelled) return Error.Conflict("This step is already cancelled.");
        if (lc.Status == LcStatus.Cancelled)
            return Error.Conflict($"LC {lc.Number} is cancelled.");

        // The bank can't be unpaid, and the margin it's holding can't come back, once it's paid out against
        // the supplier. Cancel the retirement first.
        if (step.Kind == LcStepKind.Margin
            && lc.Steps.Any(s => s.Kind == LcStepKind.Retire && !s.IsCancelled))
            return Error.Conflict("The bank has already paid the supplier under this LC, so its margin " +
                                  "can't be cancelled. Cancel the retirement first.");

        // A non-null result from ChangeWindow.CheckAsync, based on the step's date and creation
        // time, refuses the cancellation and is returned as is.
        if (await ChangeWindow.CheckAsync(_db, step.Date, step.CreatedAtUtc,
                $"LC step {step.Number}", "cancelled", ct) is { } unlocked) return unlocked;

        // A blank reason becomes null; one over NoteMax is refused, not cut.
        var reason = string.IsNullOrWhiteSpace(input?.Reason) ? null : input!.Reason!.Trim();
        if (reason is not null && reason.Length > NoteMax)
            return Error.Validation($"Keep the reason under {NoteMax} characters.");

        // Any failure from the payment or journal side is returned, and SaveAsync isn't reached.
        var undone = await UndoStepAsync(lc, step, reason, ct);
        if (undone.IsFailure) return undone.Error;

        return await SaveAsync(lc, step, ct);
    }

    /// <summary>Cancelling a whole letter undoes its margin payment — its journal and the money — and takes the
    /// bills off it, so the books carry no orphaned margin against an LC that never happened.</summary>
    public Task<Result<LcDto>> CancelAsync(Guid id, CancelDocument input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            // Cancels an open letter with no live retirement. It undoes each live margin step,
            // unlinks all its bills, zeroes MarginHeld and puts the cancellation in front of the
            // notes.
            if (!await OnAsync(token)) return Off;

            var b = await LockAndLoadAsync(id, token);
            if (b.IsFailure) return b.Error;
            var lc = b.Value;

            // Retired and already-cancelled letters are refused.
            if (lc.Status is not (LcStatus.Opened or LcStatus.Shipped))
                return Error.Conflict($"LC {lc.Number} is {lc.Status.ToString().ToLowerInvariant()}, " +
                                      "so it can't be cancelled.");
            if (lc.Steps.Any(s => s.Kind == LcStepKind.Retire && !s.IsCancelled))
                return Error.Conflict("The bank has already paid the supplier under this LC. " +
                                      "Cancel the retirement first.");

            var reason = string.IsNullOrWhiteSpace(input?.Reason) ? null : input!.Reason!.Trim();
            if (reason is not null && reason.Length > NoteMax)
                return Error.Validation($"Keep the reason under {NoteMax} characters.");

            // Undone inside this transaction, so a failed journal reversal leaves the whole letter — bills,
            // margin, account balance — exactly as it was.
            foreach (var margin in lc.Steps
                .Where(s => s.Kind == LcStepKind.Margin && !s.IsCancelled).ToList())
            {
                // Each margin step is checked against the change window on its own, and the first
                // refusal stops the whole cancellation.
                if (await ChangeWindow.CheckAsync(_db, margin.Date, margin.CreatedAtUtc,
                        $"LC step {margin.Number}", "cancelled", token) is { } unlocked2)
                    return unlocked2;
                var outcome = await UndoStepAsync(lc, margin, reason, token);
                if (outcome.IsFailure) return outcome.Error;
            }

            // The letter's own money is fully undone, so only the goods bills that were tagged on it remain.
            foreach (var bill in await _db.Purchases.Where(p => p.LetterOfCreditId == lc.Id).ToListAsync(token))
                bill.LetterOfCreditId = null;

            lc.Status = LcStatus.Cancelled;
            // Set to zero outright after the undo loop has already lowered it.
            lc.MarginHeld = 0m;
            // Cut to NoteMax rather than refused, so a long old note can't block the cancellation.
            // Old notes "Port fees" with reason "duplicate" become "Cancelled: duplicate · Port
            // fees".
            lc.Notes = Clip(string.IsNullOrWhiteSpace(lc.Notes) ? $"Cancelled{(reason is null ? "" : ": " + reason)}"
                                                              : $"Cancelled{(reason is null ? "" : ": " + reason)} · " + lc.Notes, trim: true).Item1;

            // Saves the letter, bills and undone steps together, or reports a concurrent change.
            var cs = await ConcurrencySafeSave.SaveGuardedAsync(
                _db, "This LC was changed by someone else while it was being cancelled, so nothing was " +
                     "recorded. Reload it and try again.", token);
            if (cs.IsFailure) return Result.Failure<LcDto>(cs.Error);
            return Result.Success(await ToDtoAsync(lc, token));
        }, ct);

    /// <summary>Undoes a step: a retirement through its payment, a margin payment or a charge by reversing its
    /// journal and putting the money back in the account. Shared by taking one step back and cancelling the
    /// whole letter.</summary>
    private async Task<Result> UndoStepAsync(
        LetterOfCredit lc, LetterOfCreditStep step, string? reason, CancellationToken ct)
    {
        // Reversal text such as "Cancelled " plus the step number, followed by " — " and the
        // reason when one is given.
        var why = "Cancelled " + step.Number + (reason is null ? "" : " — " + reason);

        // A retirement is undone through PaymentService.CancelForLcAsync, and a failure there
        // stops the undo. The released margin is then added back, and a Retired letter drops back
        // to Shipped with RetiredOn cleared.
        if (step.Kind == LcStepKind.Retire)
        {
            // Cancelling it puts its payment through the same checks — the bill it paid off is restored and its
            // own journal reversed — then the margin that paid for it comes back.
            if (step.PaymentId is not { } paymentId)
                return Result.Failure(Error.Conflict("This retirement has no payment on file."));
            var cancelled = await _payments.CancelForLcAsync(paymentId, new CancelDocument(reason), ct);
            if (cancelled.IsFailure) return cancelled;

            lc.MarginHeld += step.MarginUsed;
            if (lc.Status == LcStatus.Retired)
            {
                lc.Status = LcStatus.Shipped;
                lc.RetiredOn = null;
            }
        }
        else
        {
            // Margin and charge steps reverse their own journal and put the taka back on the bank
            // account's balance.
            var account = await FinancialAccountResolver.ResolveForPostingAsync(
                _db, _branch, lc.BankAccountId, ct);
            if (account.IsFailure) return Result.Failure(account.Error);

            // The description prefix passed to ReverseBySourceIdAsync along with the step id.
            var prefix = step.Kind == LcStepKind.Margin ? "LC margin " : "LC charge ";

            // First item of BusinessClock.TodayAsync, the business's own today.
            var today = (await BusinessClock.TodayAsync(_db, ct)).Item1;
            // BooksLock.ReversalDateAsync picks the date the reversal is posted on, from the
            // step's own date and today.
            var dated = await BooksLock.ReversalDateAsync(_db, lc.BusinessId, step.Date, today, ct);
            var posted = await _journal.ReverseBySourceIdAsync(
                step.Id, prefix, dated, Clip(why, trim: true).Value, ct);
            if (posted.IsFailure) return posted;

            // Only after the reversal posted; a margin also lowers MarginHeld, never below zero.
            account.Value.CurrentBalance += step.Amount;
            if (step.Kind == LcStepKind.Margin)
                lc.MarginHeld = Math.Max(0m, lc.MarginHeld - step.Amount);
        }

        // The step stays in the timeline, flagged cancelled with the UTC time; the views then
        // leave it out of every sum.
        step.IsCancelled = true;
        step.CancelledAtUtc = DateTimeOffset.UtcNow;
        return Result.Success();
    }

    // ── bills ──────────────────────────────────────────────────────────────────────

    public Task<Result<LcDto>> LinkBillAsync(Guid id, LinkLcBill input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            if (!await OnAsync(token)) return Off;

            var b = await LockAndLoadAsync(id, token);
            if (b.IsFailure) return b.Error;
            var lc = b.Value;

            if (lc.Status is not (LcStatus.Opened or LcStatus.Shipped))
                return Error.Conflict($"LC {lc.Number} is {lc.Status.ToString().ToLowerInvariant()}; " +
                                      "no more bills can go under it.");

            // Tracked, since its LetterOfCreditId is changed and saved below.
            var bill = await _db.Purchases.FirstOrDefaultAsync(p => p.Id == input.PurchaseId, token);
            if (bill is null) return Error.Validation("The bill was not found.");
            // Draft and cancelled bills are refused.
            if (bill.Status is DocumentStatus.Draft or DocumentStatus.Cancelled)
                return Error.Validation($"Bill {bill.Number} is not a live bill.");
            // The bill must be from the letter's supplier and in the letter's currency.
            if (bill.PartyId != lc.SupplierId)
                return Error.Validation($"Bill {bill.Number} is from another supplier than LC {lc.Number}.");
            if (bill.Currency != lc.Currency)
                return Error.Validation($"Bill {bill.Number} is not in {lc.Currency}.");
            // A bill already under this same letter passes and is simply saved again unchanged.
            if (bill.LetterOfCreditId is { } other && other != lc.Id)
                return Error.Conflict($"Bill {bill.Number} is already under another LC.");

            bill.LetterOfCreditId = lc.Id;
            var saved = await ConcurrencySafeSave.SaveGuardedAsync(
                _db, "The bill changed while it was being linked. Reload it and try again.", token);
            if (saved.IsFailure) return Result.Failure<LcDto>(saved.Error);
            return Result.Success(await ToDtoAsync(lc, token));
        }, ct);

    public Task<Result<LcDto>> UnlinkBillAsync(Guid id, Guid purchaseId, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            if (!await OnAsync(token)) return Off;

            var loaded = await LockAndLoadAsync(id, token);
            if (loaded.IsFailure) return loaded.Error;
            var lc = loaded.Value;

            // Found only if it is under this letter, so a bill from another letter is NotFound.
            var bill = await _db.Purchases.FirstOrDefaultAsync(
                p => p.Id == purchaseId && p.LetterOfCreditId == lc.Id, token);
            if (bill is null) return Error.NotFound("That bill is not under this LC.");
            // Blocked while a live retirement paid this bill; its retirement must be cancelled
            // first.
            if (lc.Steps.Any(s => s.PurchaseId == bill.Id && s.Kind == LcStepKind.Retire && !s.IsCancelled))
                return Error.Conflict(
                    $"The bank has already paid bill {bill.Number} under this LC. Cancel that retirement first.");

            bill.LetterOfCreditId = null;
            var saved = await ConcurrencySafeSave.SaveGuardedAsync(
                _db, "The bill changed while it was being unlinked. Reload it and try again.", token);
            if (saved.IsFailure) return Result.Failure<LcDto>(saved.Error);
            return Result.Success(await ToDtoAsync(lc, token));
        }, ct);

    // ── helpers ────────────────────────────────────────────────────────────────────

    private async Task<Result<LetterOfCredit>> LockAndLoadAsync(Guid id, CancellationToken ct)
    {
        // Takes the letter's lock before reading, so concurrent writes to one letter run one after
        // another and each sees the last committed state. The letter is tracked with its steps,
        // and the branch guard's refusal is returned in place of it.
        await UnitOfWork.LockDocumentAsync(_db, "lc", id, ct);
        var lc = await _db.LettersOfCredit.Include(l => l.Steps).FirstOrDefaultAsync(l => l.Id == id, ct);
        if (lc is null) return Error.NotFound("Letter of credit not found.");
        if (await _branch.GuardDocumentAsync(lc.BranchId, ct) is { } denied) return denied;
        return Result.Success(lc);
    }

    /// <summary>A request cut off between the commit and the reply can be re-sent under the same client
    /// reference, and must not key a second step. Null when this isn't a replay.</summary>
    private async Task<Result<LcDto>?> Replay(LetterOfCredit lc, Guid? clientRef, CancellationToken ct)
    {
        // No client key means no replay check, and the caller goes on to record the step.
        if (clientRef is not { } key) return null;
        await UnitOfWork.LockDocumentAsync(_db, "client-ref", key, ct);
        // The match is on the step's ClientRef alone, not on this letter. On a match the letter is
        // reloaded untracked and returned as it was stored.
        if (!await _db.LetterOfCreditSteps.AsNoTracking().AnyAsync(s => s.ClientRef == key, ct)) return null;
        return Result.Success(await ToDtoAsync(
            await _db.LettersOfCredit.AsNoTracking().Include(l => l.Steps).FirstAsync(l => l.Id == lc.Id, ct), ct));
    }

    /// <summary>
    /// Turns blank text into null and trims the rest. Over NoteMax, trim: true cuts it to the first
    /// 500 characters; otherwise it returns a validation error and no value.
    /// </summary>
    private static (string? Value, Error? Error) Clip(string? text, bool trim = false)
    {
        var value = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        if (value is not null && value.Length > NoteMax)
            return trim ? (value[..NoteMax], null)
                        : (null, Error.Validation($"Keep the note under {NoteMax} characters."));
        return (value, null);
    }
}
