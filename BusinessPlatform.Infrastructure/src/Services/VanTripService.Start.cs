/*
 * Opens a van trip for an active SR and records it. It checks the requested lines and the
 * employee, and refuses if that SR already has an open trip. It then finds the store the goods
 * leave from and the van's store, creating the van if needed. It finds or creates the SR's cash
 * account, takes the next trip number and creates a transfer from the source store to the van.
 * Only after all this is the trip saved, pointing at that transfer. Earlier saves (a new van, a
 * new account) are separate calls and stay stored if a later step fails.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Van trips. Loading moves real stock from a store into the SR's van store, and an SR who
/// carries cash gets a cash bag.</summary>
public sealed partial class VanTripService : IVanTripService
{
    private async Task<Result<VanTripDto>> StartCoreAsync(StartVanTrip input, CancellationToken ct)
    {
        // A missing or empty list, or any line with a zero or negative base quantity, is rejected
        // before any database work.
        if (input.Lines == null || input.Lines.Count == 0 || input.Lines.Any(l => l.QtyBase <= 0))
            return Error.Validation("Add the goods the SR is taking, each with a quantity.");

        var employee = await _db.Employees.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == input.EmployeeId && e.IsActive, ct);
        if (employee == null) return Error.Validation("Pick an active SR (an employee).");

        var lines = await LoadLinesAsync(input.Lines, ct);
        if (lines.IsFailure) return lines.Error;

        // One trip open per SR at a time; settle the current one first
        if (await _db.VanTrips.AnyAsync(t => t.EmployeeId == employee.Id &&
                                             t.Status == VanTripStatus.Open, ct))
            return Error.Conflict($"{employee.FullName} already has an open trip. " +
                                  "Settle it first, or add goods to it.");

        // where the goods leave from — the chosen store, or the shop's main store
        Warehouse? source;
        // A chosen store must exist and be active. Without one, the active default store wins, and
        // ties fall back to alphabetical name order.
        if (input.SourceWarehouseId is { } sid)
            source = await _db.Warehouses.AsNoTracking().FirstOrDefaultAsync(w => w.Id == sid && w.IsActive, ct);
        else
            source = await _db.Warehouses.AsNoTracking()
                .Where(w => w.IsActive)
                .OrderByDescending(w => w.IsDefault)   // the shop's main store
                .ThenBy(w => w.Name)
                .FirstOrDefaultAsync(ct);
        if (source == null) return Error.Validation("Pick the store the goods leave from.");

        // the van's store — an existing tagged store, or a fresh one made for this SR
        var tag = $"{VanTagPrefix}{employee.Id:N}]";
        // The tag is the prefix, the employee id as 32 hex digits with no hyphens, and a closing
        // "]". It is kept in AddressLine and marks a store as this SR's van.
        Guid vanId;
        if (input.VanWarehouseId is { } given)
        {
            var van = await _db.Warehouses.AsNoTracking().FirstOrDefaultAsync(w => w.Id == given && w.IsActive, ct);
            if (van == null) return Error.Validation("That van store was not found.");
            // A store already carrying this SR's tag is taken as is, even if it holds stock. The
            // checks below apply only to untagged or foreign stores.
            if (van.AddressLine != tag)
            {
                // a real store may only become a van while it holds nothing and carries no trip
                if (van.AddressLine?.StartsWith(VanTagPrefix, StringComparison.Ordinal) == true)
                    return Error.Validation("That store is another SR's van.");
                if (van.IsDefault) return Error.Validation("The shop's main store can't be used as a van.");
                // Any non-zero balance counts as holding goods, including a negative one.
                var used = await _db.StockBalances.AnyAsync(b => b.WarehouseId == given && b.QtyBase != 0, ct)
                        || await _db.VanTrips.AnyAsync(t => t.VanWarehouseId == given
                                                         && t.Status == VanTripStatus.Open, ct);
                if (used) return Error.Validation(
                    "That store already holds goods or is on another trip. Pick an empty store, or leave it " +
                    "blank to use the SR's own van.");
            }
            vanId = van.Id;
        }
        else
        {
            // Without a chosen van, the SR's existing tagged store is reused before a new one is
            // made.
            var existing = await _db.Warehouses.AsNoTracking()
                .Where(w => w.AddressLine == tag && w.IsActive)
                .Select(w => (Guid?)w.Id)
                .FirstOrDefaultAsync(ct);
            if (existing != null)
            {
                vanId = existing.Value;
            }
            else
            {
                var code = $"VAN-{employee.Code}";
                // Example: an employee code of 30 characters gives a 34-character code, cut to 28.
                // On a clash, the first 23 characters plus "-" and 4 hex characters of the
                // employee id also give at most 28. This second code is not checked again for
                // clashes.
                if (code.Length > 28)
                    code = code[..28];
                if (await _db.Warehouses.AnyAsync(w => w.Code == code, ct))
                    code = $"{code[..Math.Min(code.Length, 23)]}-{employee.Id.ToString("N")[..4]}";
                var van = new Warehouse
                {
                    BranchId = source.BranchId,
                    Name = $"Van — {employee.FullName}",
                    Code = code,
                    AddressLine = tag,
                    IsDefault = false,
                    IsActive = true
                };
                _db.Warehouses.Add(van);
                // The new van is saved here, before the load transfer that moves stock into it is
                // created.
                await _db.SaveChangesAsync(ct);
                vanId = van.Id;
            }
        }
        // This can only match when a chosen van store is also the source, because a tagged van is
        // never picked as the default source by this code path alone.
        if (vanId == source.Id)
            return Error.Validation("The van store must be different from the store the goods leave from.");

        // an SR who carries cash gets a bag of their own
        Guid? bagAccountId = input.CashAccountId;
        if (bagAccountId == null)
        {
            var bagName = $"SR cash — {employee.FullName}";
            // The cash account is found by its exact name, so renaming it makes the next trip
            // create a fresh one.
            bagAccountId = await _db.FinancialAccounts.AsNoTracking()
                .Where(a => a.Name == bagName && a.IsActive)
                .Select(a => (Guid?)a.Id)
                .FirstOrDefaultAsync(ct);
            if (bagAccountId == null)
            {
                var made = await _payments.CreateAccountAsync(
                    new SaveFinancialAccount(bagName, FinancialAccountType.Cash, null, 0m, false, true,
                        source.BranchId, false, null, null), ct);
                if (made.IsFailure) return made.Error;
                bagAccountId = made.Value.Id;
            }
        }

        // The number is taken before the transfer so the transfer's note can quote it.
        var number = await _numbering.NextAsync("TRIP", input.Date, ct);
        var load = await _transfers.CreateAsync(new CreateTransfer(
            source.Id, vanId, input.Date, lines.Value!,
            $"Van trip {number} — load for {employee.FullName}"), ct);
        if (load.IsFailure) return load.Error;

        // bagAccountId is non-null here: it came from the input, was found by name, or was just
        // created.
        var trip = new VanTrip
        {
            Number = number,
            Date = input.Date,
            EmployeeId = employee.Id,
            SourceWarehouseId = source.Id,
            VanWarehouseId = vanId,
            CashAccountId = bagAccountId!.Value,
            LoadTransferId = load.Value!.Id,
            Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim()
        };
        _db.VanTrips.Add(trip);
        await _db.SaveChangesAsync(ct);

        // The returned DTO is built from the trip after it has been saved.
        return Result.Success(await ToDtoAsync(trip, ct));
    }
}
