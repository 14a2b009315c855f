/*
 * Checks and imports batches of customers' recurring plans. CheckImportAsync loads the candidate
 * customers, every item and all plans that are not cancelled in one pass each. It indexes them in
 * memory and turns each input row into a CheckedRow that holds either a matched customer and item
 * or a skip reason. PreviewImportAsync runs that check and reports what would be imported.
 * ImportAsync runs the same check inside UnitOfWork.InTransactionAsync and adds one plan per
 * error-free row. Both call EnsureFeatureAsync first and stop on its failure, and Summary turns
 * the checked rows into counts and per-row errors.
 */
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Billing;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Application.Billing;
using BusinessPlatform.Sms;
using BusinessPlatform.Application.Import;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Recurring billing. See <see cref="IRecurringBillingService"/>.
/// </summary>
public sealed partial class RecurringBillingService : IRecurringBillingService
{
    /// <summary>Checks an import of customers' recurring plans, row by row.</summary>
    public async Task<Result<List<CheckedRow>>> CheckImportAsync(
        IReadOnlyList<ImportRecurringRow> rows, CancellationToken ct)
    {
        // An empty or oversized batch fails as a whole, with no per-row results.
        if (rows is null || rows.Count == 0) return Error.Validation("Nothing to import.");
        if (rows.Count > MaxImportRows)
            return Error.Validation($"Import at most {MaxImportRows} rows per batch.");

        // Each list is read once so that the row loop below makes no database query of its own.
        // Walk-in, inactive and vendor parties can never be matched.
        var parties = await _db.Parties.AsNoTracking()
            .Where(p => !p.IsSystemWalkIn && p.IsActive && p.Kind != PartyKind.Vendor)
            .Select(p => new { p.Id, p.Name, p.Phone }).ToListAsync(ct);
        var products = await _db.Products.AsNoTracking()
            .Select(p => new { p.Id, p.Name, p.Sku }).ToListAsync(ct);
        // Cancelled plans are left out, so a customer whose plan for an item was cancelled can be
        // given a new one.
        var existing = await _db.RecurringInvoices.AsNoTracking()
            .Where(r => r.Status != RecurringStatus.Cancelled)
            .Select(r => new { r.PartyId, r.ProductId, r.Number }).ToListAsync(ct);

        // Parties whose phone does not normalize are left out of this index. Grouping into lists
        // keeps duplicates, so a shared number can be reported rather than silently picking one.
        var byPhone = parties.Where(p => Msisdn.Normalize(p.Phone, "880") is not null)
            .GroupBy(p => Msisdn.Normalize(p.Phone, "880")!).ToDictionary(g => g.Key, g => g.ToList());
        // The key is trimmed and lower-cased the same way as the lookup below, so "  Acme "
        // matches "acme".
        var byName = parties.GroupBy(p => p.Name.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.ToList());
        // Items without a SKU are only reachable by name.
        var productBySku = products.Where(p => !string.IsNullOrWhiteSpace(p.Sku))
            .GroupBy(p => p.Sku!.Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.ToList());
        var productByName = products.GroupBy(p => p.Name.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.ToList());

        // Maps each customer and item pair to the first row number that claimed it.
        var seen = new Dictionary<(Guid Party, Guid Product), int>();
        var checkedRows = new List<CheckedRow>(rows.Count);

        for (int i = 0; i < rows.Count; i++)
        {
            // Row numbers in results are 1-based, so the first input row is reported as row 1.
            int n = i + 1;
            var src = rows[i];
            // A skipped row carries zero or default values; only the row number and reason matter.
            CheckedRow Skip(string reason) => new(n, default, default, 0, 0,
                RecurrenceInterval.Monthly, default, null, reason);
            if (src is null) { checkedRows.Add(Skip("Empty row.")); continue; }

            Guid partyId;
            // A phone that normalizes takes precedence: the name is then ignored, even when no
            // customer has that phone.
            var phone = Msisdn.Normalize(src.CustomerPhone, "880");
            if (phone is not null)
            {
                if (!byPhone.TryGetValue(phone, out var hits))
                { checkedRows.Add(Skip($"No customer has the number {src.CustomerPhone}.")); continue; }
                if (hits.Count > 1)
                { checkedRows.Add(Skip($"{hits.Count} customers share the number {src.CustomerPhone}.")); continue; }
                partyId = hits[0].Id;
            }
            else if (!string.IsNullOrWhiteSpace(src.CustomerName))
            {
                if (!byName.TryGetValue(src.CustomerName.Trim().ToLowerInvariant(), out var hits))
                { checkedRows.Add(Skip($"No customer named {src.CustomerName.Trim()}.")); continue; }
                if (hits.Count > 1)
                { checkedRows.Add(Skip($"{hits.Count} customers are named {src.CustomerName.Trim()}. Use the phone number.")); continue; }
                partyId = hits[0].Id;
            }
            else { checkedRows.Add(Skip("Give the customer's phone number or name.")); continue; }

            string productKey = (src.Product ?? "").Trim().ToLowerInvariant();
            if (productKey.Length == 0) { checkedRows.Add(Skip("The billed item is missing.")); continue; }
            // A SKU match wins over a name match. For example, "x1" that is one item's SKU and
            // another item's name resolves to the SKU item.
            var pHits = productBySku.GetValueOrDefault(productKey) ?? productByName.GetValueOrDefault(productKey);
            if (pHits is null) { checkedRows.Add(Skip($"No item with the SKU or name {src.Product!.Trim()}.")); continue; }
            if (pHits.Count > 1)
            { checkedRows.Add(Skip($"{pHits.Count} items are named {src.Product!.Trim()}. Use the SKU.")); continue; }
            Guid productId = pHits[0].Id;

            // Quantity must be positive, but a rate of zero is allowed.
            if (src.Qty <= 0) { checkedRows.Add(Skip("Quantity must be greater than zero.")); continue; }
            if (src.Rate < 0) { checkedRows.Add(Skip("Rate cannot be negative.")); continue; }
            // The default DateOnly value counts as a missing date.
            if (src.StartDate == default) { checkedRows.Add(Skip("The start date is missing.")); continue; }
            if (!TryInterval(src.Interval, out var interval))
            { checkedRows.Add(Skip($"Unknown interval {src.Interval}. Use weekly, monthly, quarterly or yearly.")); continue; }

            // A plan already in the database is checked before duplicates within the batch.
            var already = existing.FirstOrDefault(r => r.PartyId == partyId && r.ProductId == productId);
            if (already is not null)
            { checkedRows.Add(Skip($"This customer already has a plan for this item ({already.Number}).")); continue; }
            // When two rows name the same pair, the first valid row wins and the later one cites
            // its row number. Rows skipped earlier never enter this map.
            if (seen.TryGetValue((partyId, productId), out int earlier))
            { checkedRows.Add(Skip($"Same customer and item as row {earlier}.")); continue; }
            // The pair is recorded only after every other check has passed.
            seen[(partyId, productId)] = n;

            // Notes that are blank or only whitespace are stored as null.
            checkedRows.Add(new CheckedRow(n, partyId, productId, src.Qty, src.Rate, interval,
                src.StartDate, string.IsNullOrWhiteSpace(src.Notes) ? null : src.Notes.Trim(), null));
        }
        return Result.Success(checkedRows);
    }

    /// <summary>One checked import row: the matched party and item, or the reason it is skipped.</summary>
    public sealed record CheckedRow(int Row, Guid PartyId, Guid ProductId, decimal Qty, decimal Rate,
        RecurrenceInterval Interval, DateOnly StartDate, string? Notes, string? Error);

    /// <summary>A blank interval means monthly; otherwise one of the four names.</summary>
    private static bool TryInterval(string? raw, out RecurrenceInterval interval)
    {
        // The out value is set on every path, including the failing one.
        interval = RecurrenceInterval.Monthly;
        switch ((raw ?? "").Trim().ToLowerInvariant())
        {
            // A null or blank interval defaults to monthly.
            case "": case "monthly": return true;
            case "weekly": interval = RecurrenceInterval.Weekly; return true;
            case "quarterly": interval = RecurrenceInterval.Quarterly; return true;
            case "yearly": interval = RecurrenceInterval.Yearly; return true;
            default: return false;
        }
    }

    /// <summary>
    /// Nothing is written here. The imported count is the number of rows that would be added.
    /// </summary>
    public async Task<Result<ImportResult>> PreviewImportAsync(IReadOnlyList<ImportRecurringRow> rows, CancellationToken ct)
    {
        var feature = await EnsureFeatureAsync(ct);
        if (feature.IsFailure) return feature.Error;
        var checkedRows = await CheckImportAsync(rows, ct);
        if (checkedRows.IsFailure) return checkedRows.Error;
        return Summary(checkedRows.Value, checkedRows.Value.Count(r => r.Error is null));
    }

    /// <summary>
    /// The check runs again inside the transaction, so the outcome reflects the data at import
    /// time, not at preview.
    /// </summary>
    public Task<Result<ImportResult>> ImportAsync(IReadOnlyList<ImportRecurringRow> rows, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            var feature = await EnsureFeatureAsync(token);
            if (feature.IsFailure) return Result.Failure<ImportResult>(feature.Error);
            var checkedRows = await CheckImportAsync(rows, token);
            if (checkedRows.IsFailure) return Result.Failure<ImportResult>(checkedRows.Error);

            var imported = 0;
            foreach (var row in checkedRows.Value.Where(r => r.Error is null))
            {
                // The stored start date, next run date and cycle anchor come from PlanCycle rather
                // than being copied from the row.
                var (startDate, next, anchor) = PlanCycle(row.StartDate, null, true);
                _db.RecurringInvoices.Add(new RecurringInvoice
                {
                    Number = await _numbering.NextAsync("REC", row.StartDate, token),
                    PartyId = row.PartyId, ProductId = row.ProductId, Qty = row.Qty, Rate = row.Rate,
                    Interval = row.Interval, StartDate = startDate, NextRunDate = next, CycleAnchor = anchor,
                    Status = RecurringStatus.Active, Notes = row.Notes,
                });
                // This ends equal to the number of error-free rows.
                imported++;
            }
            // All added plans are written by this single save after the loop.
            await _db.SaveChangesAsync(token);
            return Result.Success(Summary(checkedRows.Value, imported));
        }, ct);

    /// <summary>
    /// The result holds the imported count, the skipped count and one error per skipped row in
    /// input order.
    /// </summary>
    private static ImportResult Summary(List<CheckedRow> rows, int imported) =>
        new(imported, rows.Count(r => r.Error is not null),
            rows.Where(r => r.Error is not null).Select(r => new ImportRowError(r.Row, r.Error!)).ToList());
}
