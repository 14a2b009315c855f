using BusinessPlatform.Domain.Entities.Identity;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence;

/// <summary>The vehicle module's sets; their tables are named after the sets ("Vehicles", ...).</summary>
public partial class AppDbContext
{
    public DbSet<User> Users => Set<User>();
    public DbSet<Vehicle> Vehicles => Set<Vehicle>();
    public DbSet<VehicleDriverAssignment> VehicleDriverAssignments => Set<VehicleDriverAssignment>();
    public DbSet<CourierAssignment> CourierAssignments => Set<CourierAssignment>();
}
