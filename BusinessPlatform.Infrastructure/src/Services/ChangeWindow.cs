using System.Globalization;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// The business date today — the server clock it runs on, unless the integration tests have
/// pinned it (<see cref="WindowClock"/>), which is how a window's age is exercised
/// deterministically instead of depending on when the check happens to run.
///
/// One place decides what a document's age is, so the window applies to every cancel, edit
/// and return the same way.
internal static class ChangeWindow
{
    public const string ReturnKey = "feature.maxReturnDays";
    public const string ChangeKey = "feature.maxChangeDays";

    /// How many days old an intake may be for a courier return track to be opened on it
    /// (<see cref="CourierSendOpenAsync"/>).
    public const int CourierSendDays = 7;

    /// The shop's chosen return mode — true: a return quotes the party's bill only and the
    /// bill-less intake path stays shut; false (and the default, so every existing shop keeps
    /// its today path): a return is entered on its own, the bill optional.
    public const string BillRequiredKey = "feature.requireBillForReturns";

    /// Why a return without its bill is refused when the tenant has turned that flag on
    /// (<see cref="BillRequiredKey"/>), or null while the bill stays optional.
    public static async Task<Error?> BillRequiredAsync(AppDbContext db, string bill, CancellationToken ct)
    {
        // Any value other than "true", in any case, including a missing row, leaves the bill
        // optional.
        var value = await db.BusinessSettings.AsNoTracking().Where(s => s.Key == BillRequiredKey).Select(s => s.Value).FirstOrDefaultAsync(ct);
        return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            ? Error.Validation($"This shop only takes a return against its {bill}. Open the {bill} and return from there. "
                + "The owner can change this in Settings → Business settings.")
            : null;
    }

    /// The windows, in days — the shop's own setting, read per operation, clamped to the
    /// sane range, or the defaults (return 15, change = return) while nothing is set.
    public static async Task<(int Returns, int Changes)> DaysAsync(AppDbContext db, CancellationToken ct)
    {
        // the two windows (return and change) are one round trip — a shop that never set one
        // gets the defaults
        var rows = await db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == ReturnKey || s.Key == ChangeKey)
            .Select(s => new { s.Key, s.Value })
            .ToListAsync(ct);
        // A missing, non-numeric or unparsable value reads as unset and falls back to the default.
        // A parsed value is clamped before use, so a stored out-of-range number never reaches the
        // comparison directly.
        int? Read(string key)
            => int.TryParse(rows.FirstOrDefault(r => r.Key == key)?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days)
                ? SettingsService.ClampReturnDays(days) : null;
        var returns = Read(ReturnKey) ?? 15;
        // The change window follows the return window when only the return one is set. A return
        // setting of 30 with no change setting gives (30, 30).
        return (returns, Read(ChangeKey) ?? returns);
    }

    /// The age of a document in business days — how many midnights the business date has
    /// passed since the one it is recorded on. Age zero is today, whatever the clock's time
    /// of day.
    ///
    /// Measured from the later of the document's own date and the day its rows were entered.
    /// The document date is what the owner typed and may be backdated — a bill old by date
    /// and brand new by `CreatedAtUtc` is fresh and editable, because the act being measured
    /// (void / re-key, and the same move back out) is the undo of work that only just
    /// happened, whatever date it carries. An old bill keeps its old entry day, so
    /// back-dating it today does not make it fresh again.
    private static async Task<int> AgeAsync(AppDbContext db, DateOnly documentDate, DateTimeOffset? createdAtUtc, CancellationToken ct)
    {
        var now = await BusinessClock.NowAsync(db, ct);
        // the UTC half of <see cref="WindowClock"/> — the settlement-timeline tests pin the
        // instant the whole platform's UTC timestamps are written at, so a bill made today is
        // not "entered today" until that instant falls on today.
        if (WindowClock.AsOf is DateTimeOffset asOf && asOf < now) now = asOf.ToOffset(now.Offset);
        // The day is taken from the local wall-clock part of the offset time, not its UTC part, so
        // midnight is the shop's midnight.
        var today = DateOnly.FromDateTime(now.DateTime).DayNumber;
        var byDate = today - documentDate.DayNumber;
        // With no entry instant (a settlement date, for instance), only the document date counts.
        // A future date is clamped to age 0 rather than going negative.
        if (createdAtUtc is not DateTimeOffset created) return Math.Max(0, byDate);
        // A creation instant is shifted into the business clock's offset before its day is taken,
        // so a row entered late in the evening local time counts as that local day rather than the
        // next UTC day. The smaller age wins, so a document is only as old as its more recent date
        // allows: dated 40 days ago but entered 2 days ago gives age 2.
        var byCreation = Math.Max(0, today - DateOnly.FromDateTime(created.ToOffset(now.Offset).DateTime).DayNumber);
        // the document date decides while it is in the past or today; a date still ahead of
        // today is a typo, and entering it today would otherwise ride the creation date back
        // out of any window
        return byDate < 0 ? byCreation : Math.Min(byDate, byCreation);
    }

    /// Whether a courier track may be opened on an intake as it stands: no older than the
    /// send window (<see cref="CourierSendDays"/>).
    public static async Task<bool> CourierSendOpenAsync(AppDbContext db, DateOnly documentDate, DateTimeOffset createdAtUtc, CancellationToken ct)
        => await AgeAsync(db, documentDate, createdAtUtc, ct) <= CourierSendDays;

    /// Where a document stands on the two clocks — still changeable, still returnable —
    /// and the windows themselves, in one read. A document's age is the smaller of its two
    /// dates' ages, exactly as <see cref="CheckAsync"/> and <see cref="CheckReturnAsync"/>
    /// apply it. `ReturnFrom` is the settlement's own date for a manager-forced
    /// return — when set, it, not the document's date, is measured, so an old bill
    /// force-settled today is still returnable. `PromisedReturnDays` is the window guaranteed
    /// in writing — the document's own, not the tenant's: a return is measured against the
    /// promise it exists to keep, so a larger tenant window widens the
    /// return, a smaller one never shortens it, and 0 keeps the unset behaviour.
    /// Not part of any error message; one source for the dates the views enable the
    /// Cancel and Return controls from.
    public static async Task<WindowState> StateAsync(AppDbContext db, DateOnly documentDate, DateTimeOffset? createdAtUtc,
        CancellationToken ct, DateOnly? returnFrom = null, int? promisedReturnDays = null)
    {
        var (returns, changes) = await DaysAsync(db, ct);
        // the return window is never tighter than the promise the document shows: the manager
        // pick quotes exactly that promised date, so the guarantee and the enforcement cannot
        // disagree on what is left to return
        returns = Math.Max(returns, promisedReturnDays ?? 0);
        var age = await AgeAsync(db, documentDate, createdAtUtc, ct);
        // A forced settlement is measured by its own date alone, with no entry instant, so an old
        // bill settled today has a return age of 0.
        var returnAge = returnFrom is { } from ? await AgeAsync(db, from, createdAtUtc: null, ct) : age;
        // a return window of 0 days accepts no returns at all
        return new WindowState(age <= changes, returns > 0 && returnAge <= returns, changes, returns);
    }

    /// Why a cancel or an edit is refused once the document is older than the change window,
    /// or null while it is still open. <paramref name="what"/> names the document the way the
    /// message should ("invoice INV-1", "payment PAY-1"); <paramref name="action"/> is the
    /// verb the shop allows inside the window ("cancelled", "edited").
    public static async Task<Error?> CheckAsync(AppDbContext db, DateOnly documentDate, DateTimeOffset? createdAtUtc,
        string what, string action, CancellationToken ct)
    {
        // an open duplicate-save confirmation has accepted the act — allowed outside the window too
        if (DuplicateCancelScope.IsOpen) return null;
        var (_, changes) = await DaysAsync(db, ct);
        var age = await AgeAsync(db, documentDate, createdAtUtc, ct);
        return Refusal(changes, age, what, action, "cancel and edit window");
    }

    /// <see cref="CheckAsync"/> for a document named by its kind and id — "invoice", "purchase",
    /// "payment", "salesReturn", "purchaseReturn", "adjustment" or "waiver", each by its own date.
    /// An unknown kind or a missing document passes.
    public static async Task<Error?> CheckRecordAsync(AppDbContext db, string record, Guid id, string action, CancellationToken ct)
    {
        (DateOnly Date, DateTimeOffset CreatedAtUtc, string What)? hit = null;
        switch (record)
        {
            case "invoice":
                var invoice = await db.SalesInvoices.AsNoTracking().Where(x => x.Id == id)
                    .Select(x => new { x.Date, x.CreatedAtUtc, x.Number }).FirstOrDefaultAsync(ct);
                if (invoice is not null) hit = (invoice.Date, invoice.CreatedAtUtc, "invoice " + invoice.Number);
                break;
            case "purchase":
                var purchase = await db.Purchases.AsNoTracking().Where(x => x.Id == id)
                    .Select(x => new { x.Date, x.CreatedAtUtc, x.Number }).FirstOrDefaultAsync(ct);
                if (purchase is not null) hit = (purchase.Date, purchase.CreatedAtUtc, "purchase " + purchase.Number);
                break;
            case "payment":
                var payment = await db.Payments.AsNoTracking().Where(x => x.Id == id)
                    .Select(x => new { x.Date, x.CreatedAtUtc, x.Number }).FirstOrDefaultAsync(ct);
                // A payment is named "voucher" in the message rather than "payment".
                if (payment is not null) hit = (payment.Date, payment.CreatedAtUtc, "voucher " + payment.Number);
                break;
            case "salesReturn":
                var salesReturn = await db.SalesReturns.AsNoTracking().Where(x => x.Id == id)
                    .Select(x => new { x.Date, x.CreatedAtUtc, x.Number }).FirstOrDefaultAsync(ct);
                if (salesReturn is not null) hit = (salesReturn.Date, salesReturn.CreatedAtUtc, "return " + salesReturn.Number);
                break;
            case "purchaseReturn":
                var purchaseReturn = await db.PurchaseReturns.AsNoTracking().Where(x => x.Id == id)
                    .Select(x => new { x.Date, x.CreatedAtUtc, x.Number }).FirstOrDefaultAsync(ct);
                if (purchaseReturn is not null) hit = (purchaseReturn.Date, purchaseReturn.CreatedAtUtc, "return " + purchaseReturn.Number);
                break;
            case "adjustment":
                var adjustment = await db.StockAdjustments.AsNoTracking().Where(x => x.Id == id)
                    .Select(x => new { x.Date, x.CreatedAtUtc, x.Number }).FirstOrDefaultAsync(ct);
                if (adjustment is not null) hit = (adjustment.Date, adjustment.CreatedAtUtc, "adjustment " + adjustment.Number);
                break;
            case "waiver":
                var waiver = await db.PartyWaivers.AsNoTracking().Where(x => x.Id == id)
                    .Select(x => new { x.Date, x.CreatedAtUtc, x.Number }).FirstOrDefaultAsync(ct);
                if (waiver is not null) hit = (waiver.Date, waiver.CreatedAtUtc, "waiver " + waiver.Number);
                break;
        }
        // An unknown record kind and an id with no matching row both leave this empty, and the act
        // passes unchecked.
        if (hit is not { } d) return null;
        return await CheckAsync(db, d.Date, d.CreatedAtUtc, d.What, action, ct);
    }

    /// Why a return against something this old is refused, or null while the goods are still
    /// inside the return window. Age is measured against the later of the goods' receipt and
    /// the day they were entered — the same "bill old on paper but only just landed in the
    /// system" rule <see cref="StateAsync"/> uses to let the return through — so a bill
    /// entered today for goods the supplier only received months ago is still returnable.
    /// <paramref name="promisedDays"/> is the window the document itself promises in writing;
    /// the return window is the larger of that and the tenant's, so every guarantee stays and
    /// a larger tenant window widens it.
    public static async Task<Error?> CheckReturnAsync(AppDbContext db, DateOnly receivedOn, DateTimeOffset? createdAtUtc, string what,
        CancellationToken ct, int? promisedDays = null)
    {
        var (returns, _) = await DaysAsync(db, ct);
        returns = Math.Max(returns, promisedDays ?? 0);
        // Returns are only refused outright when the tenant window and the promise are both 0. A
        // document promising 10 days still passes through to the age check even if the shop's
        // window is 0.
        if (returns == 0) return await ReturnsAcceptedAsync(db, ct); // 0 accepts no returns at all
        var age = await AgeAsync(db, receivedOn, createdAtUtc, ct);
        return Refusal(returns, age, what, "returned", "return window");
    }

    private static Error? Refusal(int days, int age, string what, string action, string setting)
    {
        // The window is inclusive. With a window of 15 days, a document aged exactly 15 still
        // passes, and one aged 16 is refused.
        if (age <= days) return null;
        // A window of 0 can only refuse from age 1 onward, which is why its wording says "only on
        // the day it was made".
        var window = days == 0 ? "only on the day it was made" : $"within {days} day{(days == 1 ? "" : "s")}";
        return Error.Validation($"Too late: {what} is {age} day{(age == 1 ? "" : "s")} old and this shop allows a document to be {action} {window}. "
            + $"The owner can change the {setting} in Settings → Business settings.");
    }

    /// Why the shop accepts no returns at all (its return window is 0 days), or null when it
    /// does.
    public static async Task<Error?> ReturnsAcceptedAsync(AppDbContext db, CancellationToken ct)
        => (await DaysAsync(db, ct)).Returns != 0
            ? null
            : Error.Validation("This shop does not accept returns (the return window is set to 0 days). The owner can change it in Settings → Business settings.");
}
