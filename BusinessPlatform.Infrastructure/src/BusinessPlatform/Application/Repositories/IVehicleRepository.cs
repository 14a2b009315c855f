using BusinessPlatform.Domain.Entities.Identity;
using System.Linq.Expressions;
using System.Security.Claims;
using System.ComponentModel.DataAnnotations;
using BusinessPlatform.Shared.Kernel.Pagination;

namespace BusinessPlatform.Application.Repositories;

/// <summary>
/// Vehicle için ek query metodları.
///
/// Standart CRUD için base repository yeterli (GetByIdAsync, AddAsync, etc.).
/// Bu interface aşağıdaki business-aware sorgular için:
/// - LicensePlate unique check (plaka duplicate önleme)
/// - Paginated list (admin panel listesi)
/// - Search by plate / description
/// </summary>
public interface IVehicleRepository : IRepository<Vehicle>
{
    /// <summary>Plaka üzerinden vehicle bul (search veya uniqueness check için).</summary>
    Task<Vehicle?> GetByLicensePlateAsync(string licensePlate, CancellationToken ct = default);

    /// <summary>
    /// page is 1-based. search matches plate or description, ignoring case. A null isActive returns
    /// both active and inactive vehicles.
    /// </summary>
    Task<PaginatedResult<Vehicle>> GetPagedAsync(
        int page, int pageSize, string? search, bool? isActive, CancellationToken ct = default);

    /// <summary>
    /// Resolves the user referenced by the vehicle's DefaultDriverUserId.
    /// Returns null when DefaultDriverUserId is null or no matching user is found.
    /// </summary>
    Task<User?> GetDefaultDriverAsync(Vehicle vehicle, CancellationToken ct = default);
}
