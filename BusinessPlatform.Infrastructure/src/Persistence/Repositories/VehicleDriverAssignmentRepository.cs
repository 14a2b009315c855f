/*
 * Assignment repository whose one added query returns a vehicle's newest assignment row, which the
 * assign and unassign handlers then modify in place.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using BusinessPlatform.Application.Repositories;
using BusinessPlatform.Domain.Entities.Identity;
using BusinessPlatform.Shared.Kernel.Pagination;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.Repositories;

public class VehicleDriverAssignmentRepository : BaseRepository<VehicleDriverAssignment>, IVehicleDriverAssignmentRepository
{
    public VehicleDriverAssignmentRepository(AppDbContext dbContext) : base(dbContext) { }

    public async Task<VehicleDriverAssignment?> GetActiveAssignmentForVehicleAsync(Guid vehicleId, CancellationToken ct = default)
    {
        // There is no filter on DriverUserId, so a cleared row still counts as the active one;
        // rows tied on AssignedAtUtc have no set order.
        return await DbContext.VehicleDriverAssignments
            .Where(a => a.VehicleId == vehicleId)
            .OrderByDescending(a => a.AssignedAtUtc)
            .FirstOrDefaultAsync(ct);
    }
}
