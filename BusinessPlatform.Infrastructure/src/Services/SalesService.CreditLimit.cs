using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Booking;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Services;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services.Sales;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Sales: POS invoices, sale returns and product lookup.
/// </summary>
public sealed partial class SalesService : ISalesService
{
    /// <summary>
    /// Checks a sale against the customer's credit limit. When the limit is
    /// crossed and the sale goes ahead, the invoice keeps how much was owed
    /// going in, how much after, the limit and who let it through. It is the
    /// audit record, not just a flag for the sales register.
    /// </summary>
    private async Task<Error?> CheckCreditLimitAsync(CreateSalesInvoice input,
        BusinessPlatform.Application.Tenancy.BusinessSettingsDto settings, Party party,
        SalesInvoice invoice, decimal receivable, decimal settleOutstanding,
        decimal? balanceBeforeCancel, CancellationToken ct)
    {
        var policy = settings.CreditLimitPolicy ?? CreditLimitPolicy.Warn;
        // A missing policy counts as Warn. A suppressed scope skips every check and leaves no
        // override record on the invoice.
        if (!settings.EnablePartyCreditLimit || policy == CreditLimitPolicy.Off || _creditScope.Suppressed)
        {
            return null;
        }
        // The walk-in customer and a recurring row's own copy take whatever is
        // handed to them; there is no one to enforce against on either.
        if (party.IsSystemWalkIn || input.RecurringInvoiceId is not null)
        {
            return null;
        }

        var limit = party.CreditLimit;
        // A missing limit, or one of about zero, means no limit, not a zero limit.
        if (limit is null || limit <= 0.005m)
        {
            return null;
        }

        // Without a balance from a cancelled invoice, "before" is the current balance, so the
        // cancelled bill's amount does not count as new debt here.
        var before = balanceBeforeCancel ?? party.Balance;
        // Projected balance after this bill. For example, with a balance of 1,000, receivable 800
        // and 300 settling old dues, after is 1,500 and the bill adds 500.
        var after = party.Balance + receivable - settleOutstanding;
        // Let the sale through when it adds no more than half a paisa of debt, or when the new
        // balance stays within the limit plus the same margin. A sale that lowers the balance
        // passes even when the customer is already over.
        if (after - before <= 0.005m || after <= limit.Value + 0.005m)
        {
            return null;
        }

        var summary = $"{party.Name} would owe {Tk(after)} against a limit of {Tk(limit.Value)} "
            + $"(due now {Tk(before)}, this bill adds {Tk(after - before)}).";
        // An empty id comes back when no business row matches, and the owner notice below then
        // stays unsent.
        var ownerId = await _db.Businesses.AsNoTracking()
            .Where(b => b.Id == _db.CurrentBusinessId)
            .Select(b => b.OwnerUserId)
            .FirstOrDefaultAsync(ct);
        var actor = _currentUser.UserId;

        CreditOverrideKind kind;
        // A checkout always needs confirmation past the limit, whatever the policy, and even Block
        // does not stop it.
        if (input.IsCheckout)
        {
            // The POS stops once and takes a second submit.
            if (!input.ConfirmOverCreditLimit)
            {
                return Error.NeedsConfirmation(summary, new Dictionary<string, object?>
                {
                    ["code"] = "credit_limit.confirm",
                    ["limit"] = limit.Value,
                    ["balance"] = after,
                });
            }
            kind = CreditOverrideKind.Checkout;
        }
        // A receipt rung up offline and sent later. The customer walked out
        // with the goods, so the server does not try to block a sale that
        // already happened; it is recorded for the audit log.
        else if (IsOfflineReplay(input))
        {
            kind = CreditOverrideKind.Offline;
        }
        else if (policy == CreditLimitPolicy.Block)
        {
            // The owner and holders of Sales.CreditOverride may waive Block. They still confirm
            // the sale on a second submit below.
            var waive = actor == ownerId || await _permissions.HasAsync("Sales.CreditOverride", ct);
            if (!waive)
            {
                return Error.Forbidden($"{party.Name} would owe {Tk(after)}, over their limit of {Tk(limit.Value)}. Ask the owner to approve this sale.",
                    new Dictionary<string, object?>
                    {
                        ["code"] = "credit_limit.blocked",
                        ["limit"] = limit.Value,
                        ["balance"] = after,
                    });
            }
            if (!input.ConfirmOverCreditLimit)
            {
                return Error.NeedsConfirmation(summary, new Dictionary<string, object?>
                {
                    ["code"] = "credit_limit.confirm",
                    ["limit"] = limit.Value,
                    ["balance"] = after,
                });
            }
            kind = CreditOverrideKind.Permission;
        }
        else
        {
            if (!input.ConfirmOverCreditLimit)
            {
                return Error.NeedsConfirmation(summary, new Dictionary<string, object?>
                {
                    ["code"] = "credit_limit.confirm",
                    ["limit"] = limit.Value,
                    ["balance"] = after,
                });
            }
            kind = CreditOverrideKind.Confirmed;
        }

        // These are set only on a sale that crossed the limit and went ahead. Every return above
        // leaves them as they were.
        invoice.CreditLimitAtSale = limit.Value;
        invoice.CreditBalanceBefore = before;
        invoice.CreditBalanceAfter = after;
        invoice.CreditOverrideByUserId = actor;
        invoice.CreditOverrideKind = kind;

        // Somebody sold to a customer past their limit. The owner is the one
        // this exists for, so tell them, unless it was them.
        if (actor != ownerId && (kind == CreditOverrideKind.Permission || kind == CreditOverrideKind.Offline)
            && ownerId != Guid.Empty)
        {
            // When the directory has no display name, the notice says "Staff".
            var name = (await _users.GetDisplayNamesAsync(new[] { actor }, ct)).GetValueOrDefault(actor) ?? "Staff";
            // This is added to the context and not saved here, so it is stored with the caller's
            // save and is lost if that save never happens.
            _db.UserNotifications.Add(new BusinessPlatform.Domain.Notifications.UserNotification
            {
                AegisUserId = ownerId,
                Type = UserNoticeType.CreditOverride,
                Title = (kind == CreditOverrideKind.Offline ? "Sold over credit limit (offline)" : "Sold over credit limit")
                    + $" · {party.Name}",
                Body = $"{invoice.Number}: {summary} {name} "
                    + (kind == CreditOverrideKind.Offline
                        ? "sent it as an offline sale, so the limit was not checked when it was rung up."
                        : "sold it with an override."),
                LinkUrl = "/sales",
            });
        }

        return null;
    }

    private static string Tk(decimal amount)
    {
        // The invariant culture keeps the grouping stable, and at most two decimals are shown:
        // 1234.5 becomes "Tk 1,234.5".
        return "Tk " + amount.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public SalesService(AppDbContext db, INumberingService numbering, IInventoryService inventory,
        IJournalService journal, BusinessPlatform.Application.Tenancy.ISettingsService settings,
        IUserDirectory users, BusinessPlatform.Domain.Common.ICurrentUser currentUser, IBranchAccess branch,
        IEntitlementService entitlements, BusinessPlatform.Application.Finance.IPaymentService payments,
        IUserPermissions permissions, CreditLimitScope creditScope,
        Microsoft.AspNetCore.Http.IHttpContextAccessor http)
    {
        _http = http;
        _payments = payments;
        _permissions = permissions;
        _creditScope = creditScope;
        _branch = branch;
        _entitlements = entitlements;
        _db = db;
        _numbering = numbering;
        _inventory = inventory;
        _journal = journal;
        _settings = settings;
        _users = users;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Round `amount` to the nearest precision step under the given direction
    /// mode.
    /// </summary>
    internal static decimal ApplyRounding(decimal amount, RoundingMode mode, decimal precision)
    {
        // A precision of zero or below turns rounding off instead of dividing by zero.
        if (mode == RoundingMode.None || precision <= 0m)
        {
            return amount;
        }
        // With a precision of 5 and an amount of 12.5, steps is 2.5. Up gives 15, Down gives 10,
        // and nearest gives 15 because a midpoint rounds away from zero.
        var steps = amount / precision;
        var rounded = mode switch
        {
            RoundingMode.Up => Math.Ceiling(steps),
            RoundingMode.Down => Math.Floor(steps),
            _ => Math.Round(steps, MidpointRounding.AwayFromZero),
        };
        return rounded * precision;
    }

    /// <summary>
    /// The serial numbers of a product in stock at a warehouse, the branch's
    /// default one when none is given.
    /// </summary>
    public async Task<Result<IReadOnlyList<string>>> SerialsAsync(
        Guid productId, Guid? variantId, Guid? warehouseId, CancellationToken ct)
    {
        var wh = warehouseId ?? await _branch.DefaultWarehouseIdAsync(null, ct);
        if (wh is null)
        {
            return Error.Validation("No warehouse specified and this branch has no warehouse.");
        }
        // The warehouse, whether given or the default, is checked against the caller's branch
        // access before any stock is read.
        var access = await _branch.ForWarehouseAsync(wh.Value, ct);
        if (access.IsFailure)
        {
            return access.Error!;
        }
        return Result.Success<IReadOnlyList<string>>(
            await SerialLedger.InStockAsync(_db, productId, variantId, wh, ct));
    }

    // ---------------------------------------------------------------- list/get

    public Task<Result> CancelAsync(Guid id, CancelDocument input, CancellationToken ct)
    {
        // Cancellation runs inside one transaction, so reopened bookings and other cancel steps
        // either all take effect or none do.
        return UnitOfWork.InTransactionAsync<Result>(_db, token =>
            CancelCoreAsync(id, input, token, null, true), ct);
    }

    /// <summary>
    /// Unlinks the appointments and bookings that were checked out on an
    /// invoice, so they can be billed again.
    /// </summary>
    private async Task ReopenCheckedOutDocumentsAsync(Guid invoiceId, CancellationToken ct)
    {
        foreach (var appointment in await _db.Appointments.Where(x => x.SalesInvoiceId == invoiceId).ToListAsync(ct))
        {
            // Clearing the link is what lets the appointment be billed again. Its status is left
            // as it is.
            appointment.SalesInvoiceId = null;
            appointment.FreeFollowUp = false;
        }
        foreach (var booking in await _db.Bookings.Where(x => x.SalesInvoiceId == invoiceId).ToListAsync(ct))
        {
            booking.SalesInvoiceId = null;
            if (booking.Status == BookingStatus.CheckedOut)
            {
                booking.Status = BookingStatus.CheckedIn;
            }
        }
    }

    private static EmiDto EmiOf(SalesInvoice inv, DateOnly today)
    {
        return EmiLedger.Of(inv, today);
    }

    /// <summary>
    /// The EMI book: who owes what and how far behind, by account.
    /// </summary>
    public async Task<EmiBookDto> EmiBookAsync(string? filter, CancellationToken ct, Guid? partyId = null)
    {
        // Van stock sales are not modelled for EMI.
        if ((await _branch.GetAsync(ct)).IsVanSeller)
        {
            return new EmiBookDto([], 0, 0m, 0m, 0, 0m);
        }

        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        var branch = (await _branch.GetAsync(ct)).FilterBranchId;

        var all = await EmiLedger.LoadAsync(_db, branch, today, false, ct, partyId);
        // Plans with half a paisa or less outstanding count as finished, so one leftover from
        // rounding does not keep a plan open.
        var open = all.Where(a => a.Emi.Outstanding > 0.005m).ToList();
        var done = all.Where(a => a.Emi.Outstanding <= 0.005m).Take(200).ToList();

        // Any unknown or missing filter shows the active view: overdue plans first, then by next
        // due date.
        IEnumerable<EmiAccountDto> shown = (filter ?? "active").ToLowerInvariant() switch
        {
            // Finished plans are capped at 200; open plans are all shown.
            "overdue" => open.Where(a => a.Emi.OverdueCount > 0)
                .OrderByDescending(a => a.Emi.OverdueAmount),
            "completed" => done,
            "all" => open.Concat(done),
            _ => open.OrderBy(a => a.Emi.OverdueCount > 0 ? 0 : 1).ThenBy(a => a.Emi.NextDueDate),
        };

        // The totals always come from every open plan, whatever filter is shown.
        var summary = EmiLedger.Summarize(open, today);
        return new EmiBookDto(shown is List<EmiAccountDto> l ? l : shown.ToList(),
            summary.Active, summary.Outstanding, summary.OverdueAmount, summary.OverdueAccounts,
            summary.DueThisMonth);
    }

    // -------------------------------------------------------------- create
    public Task<Result<SalesInvoiceDto>> CreateAsync(CreateSalesInvoice input, CancellationToken ct)
    {
        // The whole create is retried, up to 3 times, when the transaction hits a race.
        return UnitOfWork.InTransactionWithRaceRetryAsync<Result<SalesInvoiceDto>>(_db, token =>
            CreateCoreAsync(input, token), ct, 3);
    }

    /// <summary>
    /// Checks the bill's line prices and discounts against the business's
    /// price guard, telling it whether the sale is an offline replay.
    /// </summary>
    private Error? CheckPriceGuard(CreateSalesInvoice input,
        BusinessPlatform.Application.Tenancy.BusinessSettingsDto settings,
        List<(string Name, decimal Litres, decimal Sold, decimal Floor)> lines,
        decimal subTotal, decimal taxableBase, bool inclusive)
    {
        return PriceGuard.Check(input, settings, lines, subTotal, taxableBase, inclusive, IsOfflineReplay(input));
    }

    private static string? ClipRx(string? raw, int max)
    {
        // Input that is blank or only spaces becomes null. Longer text is cut at max characters
        // after trimming.
        var value = raw?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        if (value.Length <= max)
        {
            return value;
        }
        return value.Substring(0, max);
    }
}
