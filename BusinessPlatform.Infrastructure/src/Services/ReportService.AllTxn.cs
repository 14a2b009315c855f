/*
 * Builds an all-transactions report for a date range by running four separate database reads and
 * then merging their results in memory. An owner-name dictionary is loaded first. Three row
 * sources follow: approved ledger entries, approved closure entries and approved salary payments.
 * Ledger entries count as inflow or outflow depending on whether their transaction's credit
 * account is a cash account. Closures and salary payments count as settlements. The merged rows
 * are grouped by bank code, date, approval time and owner, summed, named via the dictionary and
 * sorted by bank code and then by id.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Constants;
using BusinessPlatform.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System.Text.Json;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Both date bounds are inclusive on every query. Each query is awaited in turn with the same
    /// token. Grouping, summing and sorting run with LINQ to Objects on the materialised lists, not
    /// in the database.
    /// </summary>
    public async Task<AllTxnReport> GetAllTxnAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Distinct runs on the (id, name) pair, so the dictionary holds one name per owner id only
        // if each id always pairs with the same name. A second name for one id would give
        // ToDictionaryAsync a duplicate key, and it would throw.
        Dictionary<Guid, string> OwnerName = await _db.Ledger
            .Include(a => a.Investor)
            .Select(a => new { a.OwnerId, a.Investor.Name })
            .Distinct().ToDictionaryAsync(a => a.OwnerId, a => a.Name, ct);

        // One row per ledger entry in the date range, excluding deleted transactions. The bank
        // code, account and cash flag come from the first credit entry of the same transaction. If
        // there is no credit entry, they fall back to their defaults, and IsCash is false.
        // Unapproved transactions are excluded, so the .Value read on ApprovedAt always has a
        // value.
        var ACS = await _db.Ledger
                                        .Include(a => a.Transaction)
                                        .Where(a => a.Transaction.Timestamp >= from
                                                    && a.Transaction.Timestamp <= to
                                                    && !a.Transaction.IsDeleted
                                                    && a.Transaction.ApprovedAt != null)
                                        .Select(a => new
                                        {
                                            TransactionID = a.TransactionId,
                                            TransactionDate = a.Transaction.Timestamp,
                                            BankCode = a.Transaction.Ledger
                                                        .Where(x => x.EntryType == GlobalConstants.LedgerEntryTypeCredit)
                                                        .Select(x => x.Account!.BankCode)
                                                        .FirstOrDefault(),
                                            AccountId = a.Transaction.Ledger
                                                        .Where(x => x.EntryType == GlobalConstants.LedgerEntryTypeCredit)
                                                        .Select(x => x.Account!.Id)
                                                        .FirstOrDefault(),
                                            Amount = a.Amount,
                                            ApprovedAt = a.Transaction.ApprovedAt!.Value,
                                            IsCash = a.Transaction.Ledger
                                                        .Where(x => x.EntryType == GlobalConstants.LedgerEntryTypeCredit)
                                                        .Select(x => x.Account!.BankCode.Contains("CASH"))
                                                        .FirstOrDefault(),
                                            OwnerId = a.Investor.OwnerId
                                        })
                                        .ToListAsync(ct);

        // Closure entries are filtered by transaction type, excluding deleted and unapproved ones. Each entry
        // becomes a settlement row for its own account. The conditional on SettlementAmount always
        // takes the amount here, because the Where clause already requires CLOSURE.
        var SR = await _db.Ledger
                                        .Where(a => a.Transaction.Timestamp >= from
                                                    && a.Transaction.Timestamp <= to
                                                    && a.Transaction.TypeId == "CLOSURE"
                                                    && !a.Transaction.IsDeleted
                                                    && a.Transaction.ApprovedAt != null)
                                        .Select(a => new
                                        {
                                            AccountId = a.Account!.Id,
                                            TransactionDate = a.Transaction.Timestamp,
                                            BankCode = a.Account!.BankCode,
                                            OwnerId = a.Account!.OwnerId,
                                            SettlementAmount = (a.AccountId == a.Account.Id && a.Transaction.TypeId == "CLOSURE") ? a.Amount : 0,
                                            ApprovedAt = a.Transaction.ApprovedAt!.Value
                                        })
                                        .ToListAsync(ct);

        // Only salaries with a payment transaction that has been approved are read, so both .Value
        // reads are safe to evaluate. Each salary gives one row carrying its net pay and the
        // recipient's bank code rather than a ledger account's bank code.
        var SP = await _db.Salaries
                                        .Where(s => s.PaymentDate >= from
                                                    && s.PaymentDate <= to
                                                    && s.PaymentTransactionId != null
                                                    && s.PaymentTransaction!.ApprovedAt != null)
                                        .Select(s => new
                                        {
                                            TransactionID = s.PaymentTransactionId!.Value,
                                            TransactionDate = s.PaymentDate,
                                            RecipientBankCode = s.RecipientBankCode,
                                            OwnerId = s.OwnerId,
                                            Amount = s.NetPay,
                                            ApprovedAt = s.PaymentTransaction!.ApprovedAt!.Value,
                                            SalaryId = s.Id
                                        })
                                        .ToListAsync(ct);

        // The three sources are cast to one tuple shape so they can be concatenated. Closure rows
        // put their account id in the TransactionID slot, and salary rows put null there. Within a
        // group, Max skips nulls, so a group of only salary rows keeps a null id. Because every
        // ledger entry of a transaction takes that transaction's credit bank code, all entries of
        // one transaction with the same owner fall into one group. For example, two entries of 100
        // each on a credit account whose bank code contains "CASH" give an inflow of 200, an
        // outflow of 0 and a settlement of 0. A null bank code is grouped on as null and only
        // turned into an empty string afterwards. An owner with no dictionary entry gets an empty
        // name.
        List<AllTxnRow> rows = ACS
            .Select(a => (TransactionID: (Guid?)a.TransactionID, a.TransactionDate, a.BankCode, a.Amount, a.ApprovedAt, a.IsCash, IsSettlement: false, OwnerId: a.OwnerId))
            .Concat(SR.Select(a => (TransactionID: (Guid?)a.AccountId, a.TransactionDate, a.BankCode, Amount: a.SettlementAmount, a.ApprovedAt, IsCash: false, IsSettlement: true, OwnerId: (Guid?)a.OwnerId)))
            .Concat(SP.Select(a => (TransactionID: (Guid?)null, a.TransactionDate, BankCode: a.RecipientBankCode, a.Amount, a.ApprovedAt, IsCash: false, IsSettlement: true, OwnerId: (Guid?)a.OwnerId)))
            .GroupBy(a => new { a.BankCode, a.TransactionDate, a.ApprovedAt, a.OwnerId })
            .Select(g => (
                    TransactionID: g.Max(a => a.TransactionID),
                    TransactionDate: g.Key.TransactionDate,
                    OwnerId: g.Key.OwnerId,
                    BankCode: g.Key.BankCode ?? string.Empty,
                    InflowAmount: g.Sum(a => a.IsCash && !a.IsSettlement ? a.Amount : 0),
                    OutflowAmount: g.Sum(a => !a.IsCash && !a.IsSettlement ? a.Amount : 0),
                    SettlementAmount: g.Sum(a => a.IsSettlement ? a.Amount : 0),
                    ApprovedAt: g.Key.ApprovedAt))
    .Select(a => new BusinessPlatform.Application.Reports.AllTxnRow(
                    a.TransactionID,
                    a.TransactionDate,
                    a.OwnerId is Guid ownerId && OwnerName.TryGetValue(ownerId, out var owner) ? owner : string.Empty,
                    a.BankCode,
                    a.InflowAmount,
                    a.OutflowAmount,
                    a.SettlementAmount,
                    a.ApprovedAt))
    .OrderBy(a => a.BankCode)
    .ThenBy(a => a.TransactionID)
    .ToList();

        // The report echoes the requested range alongside the sorted rows. An empty range or no
        // matching data yields an empty row list, not null.
        return new AllTxnReport(from, to, rows);
    }
}
