using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Инстанс-SMS-сток для вертикали CLOUD: облако отправляет SMS бизнесу, только если
/// этот бизнес не управляется десктопом в режиме, где SMS отправляет сам десктоп.
/// </summary>
public sealed class CloudInstantSmsSite : IInstantSmsSite
{
    private readonly AppDbContext _db;

    public CloudInstantSmsSite(AppDbContext db) => _db = db;

    /// <summary>
    /// Returns false only when a desktop-managed row for this business has mode Exclusive; any
    /// other mode, or no row at all, means the cloud sends. AsNoTracking skips change tracking for
    /// this read-only check.
    /// </summary>
    public async Task<bool> SendsForAsync(Guid businessId, CancellationToken ct)
        => !await _db.DesktopManagedBusinesses.AsNoTracking()
            .AnyAsync(m => m.BusinessId == businessId && m.Mode == DesktopSyncMode.Exclusive, ct);
}
