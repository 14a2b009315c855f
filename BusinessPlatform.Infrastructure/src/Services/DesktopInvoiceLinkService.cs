/*
 * Issues public link tokens for a desktop client's invoice IDs, after checking that the license is
 * attached to the business and that the caller owns it. Known invoices count only if they belong
 * to that business. Unknown IDs count when they are version-7 GUIDs whose timestamp falls within a
 * window around the link time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class DesktopInvoiceLinkService
{
    private AppDbContext _db;
    private IPublicLinkTokens _tokens;
    public DesktopInvoiceLinkService(AppDbContext db, IPublicLinkTokens tokens) { _db = db; _tokens = tokens; }
    public async Task<Result<IReadOnlyList<DesktopInvoiceLink>>> InvoiceLinksAsync(System.Guid callerUserId, DesktopLicenseClaims license, DesktopInvoiceLinksInput input, CancellationToken ct)
    {
        // A null list becomes empty, and duplicates are removed so the 50 limit counts distinct
        // IDs.
        var ids = (input.InvoiceIds ?? System.Array.Empty<System.Guid>()).Distinct().ToList();
        if (ids.Count == 0) return Result.Success<IReadOnlyList<DesktopInvoiceLink>>(System.Array.Empty<DesktopInvoiceLink>());
        if (ids.Count > 50) return Result.Failure<IReadOnlyList<DesktopInvoiceLink>>(Error.Validation("At most 50 bills at a time."));
        if (!(await _db.DesktopManagedBusinesses.AsNoTracking().AnyAsync(m => m.BusinessId == input.BusinessId && m.LicenseId == license.LicenseId, ct))) return Result.Failure<IReadOnlyList<DesktopInvoiceLink>>(Error.Forbidden("This shop is not linked to this desktop.", null));
        // FirstAsync cannot throw here, because the preceding AnyAsync proved such a row exists.
        var link = await _db.DesktopManagedBusinesses.AsNoTracking().Where(m => m.BusinessId == input.BusinessId && m.LicenseId == license.LicenseId).Select(m => m.LinkedAtUtc).FirstAsync(ct);
        if (!(await _db.Businesses.AsNoTracking().AnyAsync(b => b.Id == input.BusinessId && b.OwnerUserId == callerUserId, ct))) return Result.Failure<IReadOnlyList<DesktopInvoiceLink>>(Error.Forbidden("This shop is not linked to this desktop.", null));
        // Query filters are ignored so invoices of other businesses are still found and can be
        // excluded as foreign.
        var rows = await _db.SalesInvoices.AsNoTracking().IgnoreQueryFilters().Where(i => ids.Contains(i.Id)).Select(i => new { i.Id, i.BusinessId }).ToListAsync(ct);
        var mine = rows.Where(o => o.BusinessId == input.BusinessId).Select(o => o.Id).ToHashSet();
        var foreign = rows.Where(o => o.BusinessId != input.BusinessId).Select(o => o.Id).ToHashSet();
        var now = System.DateTimeOffset.UtcNow;
        // Output keeps input order. Example: linked 10:00, now 12:00; an unknown ID stamped 09:30
        // passes, one stamped 08:50 or 12:06 is dropped.
        return Result.Success<IReadOnlyList<DesktopInvoiceLink>>(ids.Where(id => mine.Contains(id) || (!foreign.Contains(id) && V7Time(id) is System.DateTimeOffset t && t >= link.AddHours(-1) && t <= now.AddMinutes(5))).Select(id => new DesktopInvoiceLink(id, _tokens.ForInvoice(id))).ToList());
    }
    /// <summary>
    /// In a version-7 GUID, the first 48 bits (12 hex digits of the "N" form) are Unix
    /// milliseconds; other versions yield null.
    /// </summary>
    internal static System.DateTimeOffset? V7Time(System.Guid id) => id.Version == 7 ? System.DateTimeOffset.FromUnixTimeMilliseconds(System.Convert.ToInt64(id.ToString("N")[..12], 16)) : null;
}
