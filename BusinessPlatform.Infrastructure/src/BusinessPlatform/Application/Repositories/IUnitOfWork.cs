using BusinessPlatform.Domain.Entities.Identity;
using Microsoft.EntityFrameworkCore.Storage;

namespace BusinessPlatform.Application.Repositories;

/// <summary>Standard reads and writes of one entity type; soft-deleted rows read as missing.</summary>
public interface IRepository<T> where T : AuditableEntity
{
    Task<T?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task AddAsync(T entity, CancellationToken ct = default);
    void Update(T entity);
}

public interface ICourierAssignmentRepository : IRepository<CourierAssignment>
{
    Task<CourierAssignment?> GetByCourierUserIdAsync(Guid courierUserId, CancellationToken ct = default);
}

/// <summary>The vehicle module's repositories over one context, saved and committed together.</summary>
public interface IUnitOfWork
{
    IVehicleRepository Vehicles { get; }
    IRepository<User> Users { get; }
    IVehicleDriverAssignmentRepository VehicleDriverAssignments { get; }
    ICourierAssignmentRepository CourierAssignments { get; }

    Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken ct = default);
    Task<int> SaveChangesAsync(CancellationToken ct = default);
}
