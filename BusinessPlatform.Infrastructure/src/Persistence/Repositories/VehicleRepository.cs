/*
 * Vehicle repository with three reads over AppDbContext: lookup by plate, a filtered and paged
 * list for GetVehiclesQueryHandler, and loading the user named by a vehicle's DefaultDriverUserId
 * for the current-driver query. None of them saves changes.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using BusinessPlatform.Application.Repositories;
using BusinessPlatform.Domain.Entities.Identity;
using BusinessPlatform.Shared.Kernel.Pagination;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.Repositories;

public class VehicleRepository : BaseRepository<Vehicle>, IVehicleRepository
{
    public VehicleRepository(AppDbContext dbContext) : base(dbContext) { }

    public async Task<Vehicle?> GetByLicensePlateAsync(string licensePlate, CancellationToken ct = default)
    {
        // Input is trimmed and upper-cased but the column is compared as stored, so " ab 12 "
        // finds only a row stored as "AB 12".
        var normalized = licensePlate.Trim().ToUpperInvariant();
        return await DbContext.Vehicles
            .FirstOrDefaultAsync(v => v.LicensePlate == normalized, ct);
    }

    public async Task<PaginatedResult<Vehicle>> GetPagedAsync(
        int page, int pageSize, string? search, bool? isActive, CancellationToken ct = default)
    {
        var query = DbContext.Vehicles.AsQueryable();

        if (isActive.HasValue)
            query = query.Where(v => v.IsActive == isActive.Value);

        if (!string.IsNullOrWhiteSpace(search))
        {
            var normalized = search.Trim().ToUpperInvariant();
            // Case-insensitive substring match on the plate or, when one exists, the description;
            // vehicles without a description can match only by plate.
            query = query.Where(v =>
                v.LicensePlate.ToUpper().Contains(normalized) ||
                (v.Description != null && v.Description.ToUpper().Contains(normalized)));
        }

        // Counted before Skip and Take so TotalCount covers every filtered row; page 3 with size
        // 20 then skips 40 rows, newest CreatedAt first.
        var total = await query.CountAsync(ct);

        var items = await query
            .OrderByDescending(v => v.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        return new PaginatedResult<Vehicle>
        {
            Items = items,
            TotalCount = total,
            Page = page,
            PageSize = pageSize
        };
    }

    public async Task<User?> GetDefaultDriverAsync(Vehicle vehicle, CancellationToken ct = default)
    {
        if (vehicle.DefaultDriverUserId is null) return null;

        var driver = await DbContext.Users
            .FirstOrDefaultAsync(u => u.Id == vehicle.DefaultDriverUserId, ct);
        return driver;
    }
}
