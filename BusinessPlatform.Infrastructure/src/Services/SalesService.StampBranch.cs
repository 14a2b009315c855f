/*
 * Adds branch, counter and shift display details to a sales invoice DTO, and returns it unchanged
 * when no branch is given. Each lookup is a separate read-only query, and a missing row leaves its
 * fields null.
 */
using BusinessPlatform.Application.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    public async Task<SalesInvoiceDto> StampBranchAsync(
        Guid? branchId, Guid? counterId, Guid? shiftId, SalesInvoiceDto dto, CancellationToken ct)
    {
        if (!branchId.HasValue)
            return dto;

        // Query filters are bypassed, so the CurrentBusinessId check scopes this lookup; an
        // unknown id gives null branch fields.
        var branch = await _db.Branches.AsNoTracking()
            .IgnoreQueryFilters()
            .Where(b => b.BusinessId == _db.CurrentBusinessId && b.Id == branchId)
            .Select(b => new { b.Name, b.AddressLine, b.Phone })
            .FirstOrDefaultAsync(ct);

        // Counts active branches with the normal query filters; two or more sets MultiBranch.
        var activeBranches = await _db.Branches.AsNoTracking()
            .CountAsync(b => b.IsActive, ct);
        var multiBranch = activeBranches > 1;

        string? counterName = null;
        if (counterId.HasValue)
        {
            var cid = counterId.Value;
            counterName = await _db.Counters.AsNoTracking()
                .IgnoreQueryFilters()
                .Where(c => c.BusinessId == _db.CurrentBusinessId && c.Id == cid)
                .Select(c => c.Name)
                .FirstOrDefaultAsync(ct);
        }

        string? shiftNumber = null;
        if (shiftId.HasValue)
        {
            var sid = shiftId.Value;
            // Unlike the branch and counter lookups, this keeps query filters and adds no business
            // check.
            shiftNumber = await _db.CounterShifts.AsNoTracking()
                .Where(x => x.Id == sid)
                .Select(x => x.Number)
                .FirstOrDefaultAsync(ct);
        }

        // The with expression builds a new record, leaving the input dto untouched.
        return dto with
        {
            BranchId = branchId,
            BranchName = branch?.Name,
            BranchAddress = branch?.AddressLine,
            BranchPhone = branch?.Phone,
            MultiBranch = multiBranch,
            CounterName = counterName,
            ShiftNumber = shiftNumber
        };
    }
}
