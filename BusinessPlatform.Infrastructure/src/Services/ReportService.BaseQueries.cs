/*
 * Provides the report service's shared helpers: percentage shares, statement totals, phone
 * masking, period ranges and seller resolution. A seller key resolves into a user id and an
 * employee id, and those ids build filter expressions for invoices, returns and entered records.
 * The base queries limit invoices, returns and payments to the current branch. When no branch is
 * set they cover all branches, and rows with no branch are also kept when _homeNull is true.
 * Returns and payments also leave out cancelled documents.
 */
using System.Linq.Expressions;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    // ---------------- Shares and statement totals ----------------

    private static decimal Share(decimal part, decimal total) =>
        total > 0 ? Math.Round(part / total * 100, 2) : 0;

    /// <summary>
    /// Builds one total per DocType, holding its row count and its summed debits and credits.
    /// </summary>
    internal static IReadOnlyList<StatementKindTotal> StatementTotals(IEnumerable<StatementRow> rows) =>
        rows.GroupBy(r => r.DocType)
            .Select(g => new StatementKindTotal(g.Key, g.Count(), g.Sum(r => r.Debit), g.Sum(r => r.Credit)))
            .ToList();

    // ---------------- Phone masking ----------------

    private static string MaskMsisdn(string raw)
    {
        // Keeps only the digits, and treats null as empty. For example, "+1 (555) 123-4567" gives
        // 11 digits and masks to seven bullets followed by "4567". Numbers of four digits or fewer
        // are shown whole.
        var digits = new string((raw ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return "";
        return digits.Length > 4
            ? new string('•', digits.Length - 4) + digits.Substring(digits.Length - 4)
            : digits;
    }

    // ---------------- Periods ----------------

    public async Task<(DateOnly From, DateOnly To, DayOfWeek FirstDayOfWeek)?> PeriodAsync(string period, DateOnly anchor, CancellationToken ct)
    {
        // The week start comes from the weekly off days stored in the database, so week-based
        // periods line up with the business calendar.
        var weekStart = BusinessCalendar.WeekStart(await BusinessCalendar.WeeklyOffAsync(_db, ct));
        var range = BusinessCalendar.Period(period, anchor, weekStart);
        // Returns null whenever BusinessCalendar.Period yields no range for the given period
        // string.
        if (range is not { } r) return null;
        return (r.Item1, r.Item2, weekStart);
    }

    // ---------------- Seller ----------------

    private async Task<Seller> ResolveSellerAsync(string? key, CancellationToken ct)
    {
        // The key is a two-character prefix followed by a Guid. A missing, short or unparsable key
        // gives a seller that filters nothing.
        if (key == null || key.Length <= 2 || !Guid.TryParse(key.AsSpan(2), out var id))
            return new Seller(false, null, null);

        // Soft-deleted employees are included so that records from former staff still resolve.
        var employees = _db.Employees.IgnoreQueryFilters(["SoftDelete"]).AsNoTracking();
        if (key[0] == 'u')
        {
            // Sorting by IsDeleted puts false first, so a live employee is preferred when several
            // share one user id.
            var employeeId = await employees
                .Where(e => e.AegisUserId == id)
                .OrderBy(e => e.IsDeleted)
                .Select(e => (Guid?)e.Id)
                .FirstOrDefaultAsync(ct);
            return new Seller(true, id, employeeId);
        }

        // Any other prefix treats the Guid as an employee id. The user id stays null when no such
        // employee exists.
        var userId = await employees
            .Where(e => e.Id == id)
            .Select(e => e.AegisUserId)
            .FirstOrDefaultAsync(ct);
        return new Seller(true, userId, id);
    }

    private async Task<string?> SellerNameAsync(Seller s, CancellationToken ct)
    {
        // Tries the user display name first, then falls back to the employee's full name.
        if (s.User is Guid u && (await _users.GetDisplayNamesAsync([u], ct)).TryGetValue(u, out var name))
            return name;

        if (s.Employee is Guid e)
            return await _db.Employees.IgnoreQueryFilters(["SoftDelete"]).AsNoTracking()
                .Where(x => x.Id == e)
                .Select(x => x.FullName)
                .SingleOrDefaultAsync(ct);

        return null;
    }

    private static Expression<Func<SalesInvoice, bool>> BilledBy(Seller s)
    {
        if (!s.Any) return _ => true;
        var e = s.Employee;
        var u = s.User;
        // An invoice with a salesperson matches on the employee id. An invoice with no salesperson
        // matches on its creator's user id.
        return i => e != null && i.SalesPersonId == e
                    || u != null && i.SalesPersonId == null && i.CreatedByUserId == u;
    }

    private static Expression<Func<SalesReturn, bool>> ReturnedBy(Seller s)
    {
        if (!s.Any) return _ => true;
        var e = s.Employee;
        var u = s.User;
        return r => e != null && r.SalesPersonId == e
                    || u != null && r.SalesPersonId == null && r.CreatedByUserId == u;
    }

    private static Expression<Func<T, bool>> EnteredBy<T>(Seller s) where T : TenantEntity
    {
        if (!s.Any) return _ => true;
        // A user-key lookup always sets User, but an employee-key lookup can leave it null.
        var u = s.User ?? Guid.Empty;
        return x => x.CreatedByUserId == u;
    }

    // ---------------- Base queries ----------------

    private IQueryable<SalesInvoice> Invoices() =>
        _db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || _homeNull && x.BranchId == null);

    private IQueryable<SalesInvoice> EarnedBills(DateOnly from, DateOnly to, Seller s) =>
        Invoices().Where(SalesEarned.Between(from, to)).Where(BilledBy(s));

    private IQueryable<SalesReturn> LiveReturns(DateOnly from, DateOnly to, Seller s) =>
        _db.SalesReturns.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || _homeNull && x.BranchId == null)
            .Where(r => r.Status != DocumentStatus.Cancelled && r.Date >= from && r.Date <= to)
            .Where(ReturnedBy(s));

    /// <summary>
    /// A null bound leaves that side of the date range open.
    /// </summary>
    private IQueryable<Payment> LivePayments(DateOnly? from = null, DateOnly? to = null) =>
        _db.Payments.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || _homeNull && x.BranchId == null)
            .Where(p => p.Status != DocumentStatus.Cancelled
                        && (from == null || p.Date >= from)
                        && (to == null || p.Date <= to));
}
