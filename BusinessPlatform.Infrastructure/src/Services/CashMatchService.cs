/*
 * Reads one day of one money account (opening, money in and out, expected balance), records a
 * counted amount against that day, and lists and opens past counts. Each public entry point first
 * calls ReachAsync to check branch and drawer access, and every one except MatchesAsync then calls
 * DateAsync to refuse a future day. BuildDayAsync serves both the day view and RecordCoreAsync, so
 * the figures a count is checked against are built the same way as the ones shown. RecordAsync
 * runs the core inside a transaction and an idempotency guard. The core may stage one adjustment,
 * saves a CashCount row, and answers through MatchAsync.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using BusinessPlatform.Application;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Agent;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

// The cash match. Two pieces in one service: the picture of one day for one drawer (<see cref="DayAsync"/>)
// and the recording of the counted cash against that day (<see cref="RecordAsync"/>).
// Expected balance = opening + in − out; the drift against the account's live balance is shown for today only.
// All amounts are kept in whole poisha.
public sealed partial class CashMatchService : ICashMatchService
{
    private readonly AppDbContext _db;
    private readonly IPaymentService _payments;
    private readonly IUserDirectory _users;
    private readonly IBranchAccess _branch;
    private readonly IAgentService _agent;

    /// <summary>
    /// Leading text of the note passed along when a difference is booked as a payment or agent
    /// commission.
    /// </summary>
    internal const string NotePrefix = "ক্যাশ মেলানো";

    public CashMatchService(AppDbContext db, IPaymentService payments, IUserDirectory users, IBranchAccess branch, IAgentService agent)
    {
        _db = db;
        _payments = payments;
        _users = users;
        _branch = branch;
        _agent = agent;
    }

    // ---------------------------------------------------------------- reach and the working date
    private async Task<Result<FinancialAccount>> ReachAsync(Guid accountId, MatchAccess access, bool track, CancellationToken ct)
    {
        // A null FilterBranchId means no branch filter; accounts with no branch are reachable from
        // every branch.
        var b = await _branch.GetAsync(ct);
        var branch = b.FilterBranchId;
        // Only RecordCoreAsync asks for a tracked account; every read path loads it untracked.
        var q = track ? _db.FinancialAccounts : _db.FinancialAccounts.AsNoTracking();
        var acc = await q.FirstOrDefaultAsync(a => a.Id == accountId && (branch == null || a.BranchId == branch || a.BranchId == null), ct);
        // An account the caller may not open as a drawer gets the same NotFound as a missing id,
        // so it cannot be told apart from one that does not exist.
        if (acc == null || !MayOpen(await _branch.GetAsync(ct), acc)) return Error.NotFound("Account not found.");
        // Without SeesAllAccounts, only Cash accounts pass; bank and MFS accounts are refused.
        if (!access.SeesAllAccounts && acc.Type != FinancialAccountType.Cash)
            return Error.Forbidden("শুধু ক্যাশ ড্রয়ার মেলানো যাবে। · You can match cash drawers only.");
        return Result.Success(acc);
    }

    private async Task<Result<DateOnly>> DateAsync(DateOnly? date, CancellationToken ct)
    {
        // Today comes from the business clock, not the machine date; a null date means today, and
        // past days of any age are allowed.
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        var d = date ?? today;
        return d > today ? Error.Validation("আগামীর দিন দেখা যায় না। · A day that has not come yet can't be shown.") : Result.Success(d);
    }

    public async Task<Result<AccountDayDto>> DayAsync(Guid accountId, DateOnly? date, MatchAccess access, CancellationToken ct)
    {
        // The account is checked before the date, so an unreachable account reports its error even
        // when the date is also bad.
        var acc = await ReachAsync(accountId, access, false, ct);
        if (acc.IsFailure) return acc.Error!;
        var d = await DateAsync(date, ct);
        if (d.IsFailure) return d.Error!;
        return Result.Success(await BuildDayAsync(acc.Value!, d.Value, ct));
    }

    // One day of one drawer: opening + in − out = expected, against the account's live balance.
    private async Task<AccountDayDto> BuildDayAsync(FinancialAccount acc, DateOnly date, CancellationToken ct)
    {
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        var isToday = date == today;
        // isToday is passed on so ReadDayAsync can treat the current, unfinished day differently
        // from a closed one.
        var read = await ReadDayAsync(acc, date, isToday, ct);
        var opening = read.Opening;

        var holder = await HolderAsync(acc, ct);
        var classified = await ClassifyAsync(read.Entries, ct);
        // Entries with a net of exactly zero land in neither list and add to neither total.
        var ins = classified.Where(c => c.Entry.Net > 0).ToList();
        var outs = classified.Where(c => c.Entry.Net < 0).ToList();
        var inTotal = Money.ToPoisha(ins.Sum(c => c.Entry.Net));
        var outTotal = Money.ToPoisha(-outs.Sum(c => c.Entry.Net));
        var openingP = Money.ToPoisha(opening);
        // Example: opening 1000.00, ins 500.25 and outs 200.10 give expected 1300.15; if the live
        // balance is 1310.15, today's drift is 10.00, while any past day reports 0.
        var expected = Money.ToPoisha(openingP + inTotal - outTotal);
        // The drift against the live balance only means something for today.
        var drift = isToday ? Money.ToPoisha(acc.CurrentBalance - expected) : 0m;

        // Several counts may exist for one day; only the newest by CreatedAtUtc is shown with the
        // day.
        var last = await _db.CashCounts.AsNoTracking()
            .Where(c => c.FinancialAccountId == acc.Id && c.Date == date)
            .OrderByDescending(c => c.CreatedAtUtc).FirstOrDefaultAsync(ct);
        // SummariesAsync returns one summary per row given, so a one-row list is read back at
        // index 0.
        CashMatchSummary? latestSummary = last == null ? null : (await SummariesAsync(acc.Id, [last], ct))[0];
        return new AccountDayDto(acc.Id, acc.Name, acc.Type, KindOf(acc.Type), acc.Provider, date, isToday, openingP,
            inTotal, outTotal, expected, drift, Lines(ins), Lines(outs),
            await InfoAsync(date, isToday, holder, ct), latestSummary, holder.UserId, holder.WarehouseId, holder.Name);
    }

    /// <summary>
    /// Delegates to BranchAccess.MayOpenDrawer with the account's id and type.
    /// </summary>
    private static bool MayOpen(Application.Branches.BranchAccess reach, FinancialAccount acc) => BranchAccess.MayOpenDrawer(reach, acc.Id, acc.Type);

    // -------------------------------------------------------------- the day's transactions (details)
    public async Task<Result<PagedResult<DayTransactionDto>>> DayTransactionsAsync(Guid accountId, DateOnly? date, string kind,
        int page, int pageSize, MatchAccess access, CancellationToken ct)
    {
        var acc = await ReachAsync(accountId, access, false, ct);
        if (acc.IsFailure) return acc.Error!;
        var day = await DateAsync(date, ct);
        if (day.IsFailure) return day.Error!;
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        var read = await ReadDayAsync(acc.Value!, day.Value, day.Value == today, ct);
        var classified = await ClassifyAsync(read.Entries, ct);
        // Rows are kept only when their kind equals the given string exactly; an unknown kind
        // yields an empty page with total 0.
        var rows = classified.Where(c => c.Kind == kind).ToList();
        page = Math.Max(1, page);
        // Page is raised to at least 1; a page size outside 1..100 becomes 25 rather than being
        // clamped, so 500 gives 25.
        pageSize = pageSize is < 1 or > 100 ? 25 : pageSize;
        // Paging happens in memory, after the whole day has been read and classified.
        var slice = rows.Skip((page - 1) * pageSize).Take(pageSize).ToList();
        // Display names are fetched only for creators on this page, and the lookup is skipped when
        // the page is empty.
        var names = slice.Count == 0 ? new Dictionary<Guid, string>()
            : await _users.GetDisplayNamesAsync(slice.Select(s => s.Entry.CreatedBy).Distinct().ToList(), ct);
        // The amount is always positive and the direction travels as a flag (Net > 0); a creator
        // with no known name gets null.
        return Result.Success(new PagedResult<DayTransactionDto>(slice.Select(s => new DayTransactionDto(s.Entry.At, s.Entry.Date,
            s.Facts.Number, s.Kind, s.Facts.Party, s.Facts.Detail, Money.ToPoisha(Math.Abs(s.Entry.Net)), s.Entry.Net > 0,
            names.GetValueOrDefault(s.Entry.CreatedBy), s.Facts.DocType, s.Facts.DocId)).ToList(), rows.Count, page, pageSize));
    }

    // ----------------------------------------------------------------------- the meeting
    public Task<Result<CashMatchDetail>> RecordAsync(Guid accountId, RecordCashMatch input, MatchAccess access, CancellationToken ct)
    {
        // The transaction wraps the idempotency guard, which is keyed by input.ClientRef under
        // "cashmatch.record", so the staged adjustment and the count row are committed together.
        return UnitOfWork.InTransactionAsync(_db, token => Idempotency.IdempotentAsync<CashMatchDetail>(_db, input.ClientRef, "cashmatch.record",
            t => RecordCoreAsync(accountId, input, access, t), token), ct);
    }

    private async Task<Result<CashMatchDetail>> RecordCoreAsync(Guid accountId, RecordCashMatch input, MatchAccess access, CancellationToken ct)
    {
        var reached = await ReachAsync(accountId, access, true, ct);
        if (reached.IsFailure) return reached.Error!;
        var acc = reached.Value!;
        var day = await DateAsync(input.Date, ct);
        if (day.IsFailure) return day.Error!;
        // Zero is a valid count; only a negative amount is refused.
        var counted = Money.ToPoisha(input.Counted);
        if (counted < 0) return Error.Validation("গোনা টাকা শূন্যের কম হতে পারে না। · The counted amount can't be negative.");

        // The expected figure is read again on the server; a count made against a figure that has
        // moved since it was shown is refused, so the difference booked is the one the operator saw.
        var figures = await BuildDayAsync(acc, day.Value, ct);
        if (Money.ToPoisha(input.ExpectedSeen) != figures.Expected)
            return Error.Conflict($"হিসাব বদলে গেছে, আবার দেখুন। · The expected amount is now {figures.Expected:0.00}. Reload and count again.");
        // Example: counted 1290.15 against expected 1300.15 gives −10.00, a shortage; 1310.15
        // would give +10.00, a surplus.
        var difference = Money.ToPoisha(counted - figures.Expected);

        // At most one of these ids is set, and both stay null when nothing is booked.
        Guid? paymentId = null, agentTxnId = null;
        // A zero difference needs no reason or resolution, and any reason given is dropped from
        // the row.
        if (difference != 0)
        {
            if (input.Reason is not { } reason)
                return Error.Validation("গরমিলের কারণ দিন। · Give a reason for the difference.");
            // Any resolution other than None and Book records the difference without staging a
            // movement.
            if (input.Resolution == CashMatchResolution.None)
                return Error.Validation("গরমিল বই করুন অথবা খোলা রাখুন। · Book the difference or leave it open.");
            if (input.Resolution == CashMatchResolution.Book)
            {
                // MayBook is checked only when booking, so a user without it can still record a
                // difference left open.
                if (!access.MayBook) return Error.Forbidden("গরমিল বই করার অনুমতি নেই। · You may not book the difference.");
                // The note is the prefix, a dash and the reason label, then ": " and the trimmed
                // reason text when that text is given.
                var note = $"{NotePrefix} — {ReasonLabel(reason)}" + (string.IsNullOrWhiteSpace(input.ReasonText) ? "" : $": {input.ReasonText.Trim()}");
                // A commission the provider credited to a wallet or bank is booked as agent commission;
                // every other difference is an add/reduce money on the Cash Short & Over ledger.
                if (reason == CashMismatchReason.CommissionCredited && difference > 0 && acc.Type != FinancialAccountType.Cash)
                {
                    // Reached only for a surplus on a non-Cash account with reason
                    // CommissionCredited; the difference is passed as a positive amount.
                    var txn = await _agent.StageCommissionAsync(acc.Id, difference, day.Value, note, ct);
                    if (txn.IsFailure) return txn.Error!;
                    agentTxnId = txn.Value.Item1;
                }
                else
                {
                    // Other differences go as an absolute amount plus a flag that is true for a
                    // surplus: −10.00 becomes 10.00 with false.
                    var pay = await _payments.StageCountAdjustmentAsync(acc.Id, Math.Abs(difference), difference > 0, day.Value, note, ct);
                    if (pay.IsFailure) return pay.Error!;
                    paymentId = pay.Value;
                }
            }
        }

        // The day's figures are copied into the row, so the history shows the day as it stood when
        // counted even if entries change later; BookBalance takes the opening figure.
        var row = new CashCount
        {
            FinancialAccountId = acc.Id, Date = day.Value, BookBalance = figures.Opening,
            Counted = counted, Difference = difference, Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(),
            Opening = figures.Opening, InTotal = figures.InTotal, OutTotal = figures.OutTotal, Expected = figures.Expected,
            DenominationsJson = input.Notes is null && input.Loose is null ? null : JsonSerializer.Serialize(new Denoms(input.Notes, input.Loose)),
            ReasonCode = difference == 0 ? null : input.Reason,
            ReasonText = difference == 0 || string.IsNullOrWhiteSpace(input.ReasonText) ? null : input.ReasonText.Trim(),
            AdjustmentPaymentId = paymentId, AdjustmentAgentTxnId = agentTxnId, Kind = figures.Kind,
        };
        _db.CashCounts.Add(row);
        // This single save runs inside the transaction opened by RecordAsync.
        await _db.SaveChangesAsync(ct);
        // The saved row is read back through MatchAsync, so the reply has the same shape as a
        // later lookup and includes the adjustment's document number.
        return await MatchAsync(acc.Id, row.Id, access, ct);
    }

    /// <summary>The denominations a count was made of, as kept in <see cref="CashCount.DenominationsJson"/>.</summary>
    private sealed record Denoms(IReadOnlyList<NoteCount>? Notes, decimal? Loose);

    private async Task<CashMatchDetail> DetailAsync(CashCount row, string? docNumber, CancellationToken ct)
    {
        // Denominations are present only when the count supplied notes or loose cash; otherwise
        // both stay null in the detail.
        var d = row.DenominationsJson is null ? null : JsonSerializer.Deserialize<Denoms>(row.DenominationsJson);
        // The payment id takes precedence; the agent transaction id is used only when there is no
        // payment.
        return new CashMatchDetail((await SummariesAsync(row.FinancialAccountId, [row], ct))[0], row.Kind,
            row.Opening, row.InTotal, row.OutTotal, d?.Notes, d?.Loose, row.Note,
            row.AdjustmentPaymentId ?? row.AdjustmentAgentTxnId, docNumber);
    }

    /// <summary>
    /// Every type other than Cash and Bank is treated as an MFS drawer.
    /// </summary>
    private static CashMatchKind KindOf(FinancialAccountType type) => type switch
    {
        FinancialAccountType.Cash => CashMatchKind.Cash,
        FinancialAccountType.Bank => CashMatchKind.Bank,
        _ => CashMatchKind.Mfs,
    };

    // One line per kind of movement, largest first.
    private static IReadOnlyList<DayLine> Lines(IEnumerable<(Entry Entry, string Kind, Facts Facts)> rows) =>
        rows.GroupBy(r => r.Kind)
            .Select(g => new DayLine(g.Key, Money.ToPoisha(g.Sum(r => Math.Abs(r.Entry.Net))), g.Count()))
            .OrderByDescending(l => l.Amount).ToList();

    // The label shown for a mismatch reason.
    private static string ReasonLabel(CashMismatchReason r) => r switch
    {
        CashMismatchReason.CountingError => "গোনায় ভুল", CashMismatchReason.MissingEntry => "এন্ট্রি বাদ পড়েছে",
        CashMismatchReason.ChangeGiven => "ভাংতি দেওয়া", CashMismatchReason.TheftLost => "চুরি / হারিয়েছে",
        CashMismatchReason.BankCharge => "ব্যাংক চার্জ", CashMismatchReason.MfsCharge => "MFS চার্জ",
        CashMismatchReason.CommissionCredited => "কমিশন জমা হয়েছে (লেখা হয়নি)", _ => "অন্যান্য",
    };

    // --------------------------------------------------------------------------------- the history
    public async Task<Result<PagedResult<CashMatchSummary>>> MatchesAsync(Guid accountId, DateOnly? from, DateOnly? to, int page, int pageSize, MatchAccess access, CancellationToken ct)
    {
        var acc = await ReachAsync(accountId, access, false, ct);
        if (acc.IsFailure) return acc.Error!;
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        // With no range given, the window is the 31 days before today through today, inclusive; a
        // from later than to matches nothing.
        var lo = from ?? today.AddDays(-31);
        var hi = to ?? today;
        page = Math.Max(1, page);
        // Same page rules as the day's transactions, but an out-of-range page size falls back to
        // 20.
        pageSize = pageSize is < 1 or > 100 ? 20 : pageSize;
        var q = _db.CashCounts.AsNoTracking().Where(c => c.FinancialAccountId == accountId && c.Date >= lo && c.Date <= hi);
        // The total is counted over the whole range before paging, and the page is taken newest
        // first.
        var total = await q.CountAsync(ct);
        var rows = await q.OrderByDescending(c => c.CreatedAtUtc).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        return Result.Success(new PagedResult<CashMatchSummary>(await SummariesAsync(accountId, rows, ct), total, page, pageSize));
    }

    public async Task<Result<CashMatchDetail>> MatchAsync(Guid accountId, Guid matchId, MatchAccess access, CancellationToken ct)
    {
        var acc = await ReachAsync(accountId, access, false, ct);
        if (acc.IsFailure) return acc.Error!;
        // The count must belong to this account, so a valid id from another account gives
        // NotFound.
        var row = await _db.CashCounts.AsNoTracking().FirstOrDefaultAsync(c => c.Id == matchId && c.FinancialAccountId == accountId, ct);
        if (row == null) return Error.NotFound("Count not found.");
        string? docNumber = null;
        // The document number comes from the payment when one was booked, otherwise from the agent
        // transaction; it stays null when neither exists.
        if (row.AdjustmentPaymentId is { } movementId)
            docNumber = await _db.Payments.AsNoTracking().Where(p => p.Id == movementId).Select(p => p.Number).FirstOrDefaultAsync(ct);
        else if (row.AdjustmentAgentTxnId is { } to)
            docNumber = await _db.AgentTransactions.AsNoTracking().Where(t => t.Id == to).Select(t => t.Number).FirstOrDefaultAsync(ct);
        return Result.Success(await DetailAsync(row, docNumber, ct));
    }
}
