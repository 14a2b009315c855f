using BusinessPlatform.Application.Repositories;
using BusinessPlatform.Domain.Entities.Identity;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.Repositories;

/// <summary>
/// <see cref="IRepository{T}"/> over <see cref="AppDbContext"/>. Reads skip soft-deleted rows;
/// writes are only tracked here and reach the database on the unit of work's save.
/// </summary>
public abstract class BaseRepository<T>(AppDbContext dbContext) : IRepository<T> where T : AuditableEntity
{
    protected AppDbContext DbContext { get; } = dbContext;

    public Task<T?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => DbContext.Set<T>().FirstOrDefaultAsync(e => e.Id == id && !e.IsDeleted, ct);

    public async Task AddAsync(T entity, CancellationToken ct = default) => await DbContext.Set<T>().AddAsync(entity, ct);

    public void Update(T entity) => DbContext.Set<T>().Update(entity);
}
