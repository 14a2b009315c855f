using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Domain.Accounts;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

// Visitors sign into a shared pool and template accounts, so admin data must exclude this
// entire namespace while preserving real merchants.
internal static class DemoAccounts
{
    private const string VisitorPattern = "%@demo.bisnesy";
    private const string TemplatePattern = "%@demo-template.bisnesy";

    /// <summary>
    /// ILike matches case-insensitively, so mixed-case demo addresses are still excluded.
    /// </summary>
    public static IQueryable<Guid> OwnerIds(AppDbContext db) =>
        db.AccountProfiles.AsNoTracking()
            .Where(p => EF.Functions.ILike(p.Email, VisitorPattern)
                || EF.Functions.ILike(p.Email, TemplatePattern))
            .Select(p => p.UserId);

    public static IQueryable<Guid> BusinessIds(AppDbContext db)
    {
        var owners = OwnerIds(db);
        // Query filters are ignored so that every business of a demo owner is matched, including
        // ones the filters would hide.
        return db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => owners.Contains(b.OwnerUserId))
            .Select(b => b.Id);
    }
}
