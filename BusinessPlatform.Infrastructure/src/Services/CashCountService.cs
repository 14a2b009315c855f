using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class CashCountService : ICashCountService
{
    private readonly AppDbContext _db;
    private readonly IUserDirectory _users;
    private readonly IBranchAccess _branch;

    public CashCountService(AppDbContext db, IUserDirectory users, IBranchAccess branch)
    {
        _db = db;
        _users = users;
        _branch = branch;
    }

    // Arqueo is a CASH drawer control, so like the open/close it checks the
    // caller's branch access to the drawer rather than just the finance role
    // gate — a holder only counts drawers they're allowed to open.
    private async Task<bool> MayOpenAsync(Guid accountId, CancellationToken ct)
    {
        var type = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => a.Id == accountId).Select(a => (FinancialAccountType?)a.Type)
            .FirstOrDefaultAsync(ct);
        // A missing account yields null type and is refused before the branch lookup runs; the
        // drawer check needs the account's type, which is why it is read here.
        return type is not null && BranchAccess.MayOpenDrawer(await _branch.GetAsync(ct), accountId, type.Value);
    }

    public async Task<Result<CashCountDto>> RecordAsync(
        Guid accountId, RecordCashCount input, CancellationToken ct)
    {
        if (input.Counted < 0)
            return Error.Validation("The counted amount can't be negative.");

        // Never trust a client-supplied balance: the book figure is read
        // server-side, so the difference can't be spoofed.
        var counted = decimal.Round(input.Counted, 2, MidpointRounding.AwayFromZero);

        // An inaccessible drawer answers the same not-found as a missing one, so callers can't
        // tell that the account exists.
        if (!await MayOpenAsync(accountId, ct))
            return Error.NotFound("Account not found.");
        // The balance is read after the access check; Difference compares against this snapshot,
        // so a count of 150.00 against a book balance of 148.50 stores +1.50.
        var account = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => a.Id == accountId).Select(a => new { a.Id, a.CurrentBalance })
            .FirstOrDefaultAsync(ct);
        if (account is null) return Error.NotFound("Account not found.");

        var row = new CashCount
        {
            FinancialAccountId = account.Id,
            Date = input.Date,
            BookBalance = account.CurrentBalance,
            Counted = counted,
            // A positive difference means more cash on hand than the system expects.
            Difference = counted - account.CurrentBalance,
            Denominations = Clip(input.Denominations),
            Note = Clip(input.Note)
        };
        _db.CashCounts.Add(row);
        await _db.SaveChangesAsync(ct);

        // CreatedByUserId is read only after SaveChangesAsync, when the row holds the creator; a
        // name the directory doesn't return maps as null.
        var displayNames = await _users.GetDisplayNamesAsync([row.CreatedByUserId], ct);
        return Result.Success(Map(row, displayNames.GetValueOrDefault(row.CreatedByUserId)));
    }

    public async Task<IReadOnlyList<CashCountDto>> HistoryAsync(Guid accountId, int take, CancellationToken ct)
    {
        // A drawer the caller can't open can't be counted or viewed.
        if (!await MayOpenAsync(accountId, ct)) return [];
        var rows = await _db.CashCounts.AsNoTracking()
            .Where(c => c.FinancialAccountId == accountId)
            .OrderByDescending(c => c.CreatedAtUtc)
            .Take(Math.Clamp(take, 1, 100))
            .ToListAsync(ct);

        // Skips the directory call when there are no rows, and passes each creator once.
        var names = rows.Count == 0 ? new Dictionary<Guid, string>()
            : await _users.GetDisplayNamesAsync(rows.Select(r => r.CreatedByUserId).Distinct().ToList(), ct);
        return rows.Select(r => Map(r, names.GetValueOrDefault(r.CreatedByUserId))).ToList();
    }

    private static CashCountDto Map(CashCount c, string? by) => new(
        c.Id, c.FinancialAccountId, c.Date, c.BookBalance, c.Counted, c.Difference,
        c.Denominations, c.Note, c.CreatedAtUtc, by);

    /// <summary>
    /// Blank or whitespace-only text is stored as null; other text is trimmed, then cut to its
    /// first 300 characters.
    /// </summary>
    private static string? Clip(string? v)
    {
        var t = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        return t?.Length > 300 ? t[..300] : t;
    }
}
