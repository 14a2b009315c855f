using BusinessPlatform.Domain.Entities.Identity;
using System.Security.Claims;
using System.ComponentModel.DataAnnotations;
using BusinessPlatform.Shared.Kernel.Pagination;
using System.Linq.Expressions;

namespace BusinessPlatform.Application.Repositories;

/// <summary>
/// VehicleDriverAssignment için ek query metodları.
///
/// Standart CRUD için base repository yeterli (GetByIdAsync, AddAsync, etc.).
/// </summary>
public interface IVehicleDriverAssignmentRepository : IRepository<VehicleDriverAssignment>
{
    /// <summary>Vehicle'a ait en son aktif assignment.</summary>
    Task<VehicleDriverAssignment?> GetActiveAssignmentForVehicleAsync(Guid vehicleId, CancellationToken ct = default);
}
