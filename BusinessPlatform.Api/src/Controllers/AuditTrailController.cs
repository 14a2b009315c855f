/*
 * Serves a paged, filtered list of audit log entries over HTTP and adds to each row the tenant's
 * business name and a description of the acting user. List builds the filter and resolves an
 * optional actor kind into a set of user ids. It applies both to the audit log query, counts the
 * matches, takes one page, then runs one batch lookup for the page's actors and one for its
 * tenants. All queries are untracked. Several bypass global query filters, so the deleted-business
 * and active-membership checks are written into the predicates.
 */
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/admin/audit")]
public sealed partial class AuditTrailController : ControllerBase
{
    /// <summary>
    /// Audit logs, users and roles are read through _aegis; businesses, members and affiliates
    /// through _db.
    /// </summary>
    private readonly AegisDbContext _aegis;
    private readonly AppDbContext _db;

    public AuditTrailController(AegisDbContext aegis, AppDbContext db)
    {
        _aegis = aegis;
        _db = db;
    }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? q,
        [FromQuery] Guid? actorId,
        [FromQuery] string? kind,
        [FromQuery] string? scope,
        [FromQuery] string? actorKind,
        [FromQuery] DateOnly? from,
        [FromQuery] DateOnly? to,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        CancellationToken ct = default)
    {
        var req = new PageRequest(page, pageSize);
        var f = new AuditTrailFilter(q, actorId, kind, scope, actorKind, from, to);
        // Null for any kind other than partner or unscoped, including a missing one.
        var actors = await ResolveActorKindAsync(f.ActorKind, ct);

        // IgnoreQueryFilters lets this listing see log rows that the context's global filters
        // would otherwise hide.
        var query = Apply(_aegis.AuditLogs.AsNoTracking().IgnoreQueryFilters(), f, actors);
        // The total is counted on the filtered query before paging, so it covers every matching
        // row, not just this page.
        var total = await query.CountAsync(ct);

        var items = await query.OrderByDescending(l => l.CreatedAt)
            .Skip(req.Skip).Take(req.NormalizedSize)
            .Select(l => new
            {
                l.Id,
                l.Action,
                l.ActionName,
                l.ActorId,
                l.ActorName,
                l.EntityName,
                l.EntityId,
                l.Ip,
                l.UserAgent,
                l.Route,
                l.StatusCode,
                l.DurationMs,
                l.Description,
                l.Before,
                l.After,
                l.TenantId,
                l.CreatedAt,
            })
            .ToListAsync(ct);

        // Ids come from the current page only, which keeps the lookups bounded by page size.
        // OfType drops null actor and tenant ids.
        var actorIds = items.Select(r => r.ActorId).OfType<Guid>().Distinct().ToList();
        var tenantIds = items.Select(r => r.TenantId).OfType<Guid>().Distinct().ToList();
        var actorCtx = await DescribeActorsAsync(actorIds, ct);
        var tenants = await TenantNamesAsync(tenantIds, ct);

        // A row whose actor or tenant has no lookup entry gets null for that context instead of
        // failing.
        var rows = items.Select(l => new AuditTrailRowDto(
            l.Id, l.Action.ToString(), l.ActionName, l.ActorId, l.ActorName,
            l.EntityName, l.EntityId, l.Ip, l.UserAgent, l.Route,
            l.StatusCode, l.DurationMs, l.Description, l.Before, l.After,
            l.TenantId, l.TenantId is Guid t ? tenants.GetValueOrDefault(t) : null,
            l.ActorId is Guid a ? actorCtx.GetValueOrDefault(a) : null,
            l.CreatedAt)).ToList();

        // The response reports the normalized page and size, not the raw query values.
        return Ok(new PagedResult<AuditTrailRowDto>(rows, total, req.NormalizedPage, req.NormalizedSize));
    }

    /// <summary>
    /// Describes each requested id: whether it is a partner, whether it belongs to or owns a live
    /// business, the sorted distinct business names, and the sorted role names. The ids must be
    /// distinct, because ToDictionary throws on a repeated key; List passes Distinct lists.
    /// </summary>
    private async Task<Dictionary<Guid, AuditActorContextDto>> DescribeActorsAsync(
        IReadOnlyList<Guid> ids, CancellationToken ct)
    {
        // Skips all four queries when the page has no actor ids.
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, AuditActorContextDto>();
        }

        var owned = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => !b.IsDeleted && ids.Contains(b.OwnerUserId))
            .Select(b => new { b.OwnerUserId, b.Name })
            .ToListAsync(ct);
        // Only active memberships in non-deleted businesses count.
        var memberships = await (
            from m in _db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
            join b in _db.Businesses.IgnoreQueryFilters().AsNoTracking() on m.BusinessId equals b.Id
            where m.IsActive && !b.IsDeleted && ids.Contains(m.AegisUserId)
            select new { m.AegisUserId, b.Name })
            .ToListAsync(ct);
        // Any affiliate row linked to the user marks them as a partner.
        var partners = await _db.Affiliates.AsNoTracking()
            .Where(a => a.UserId != null && ids.Contains(a.UserId.Value))
            .Select(a => a.UserId!.Value)
            .ToListAsync(ct);
        var roles = await _aegis.UserRoles.AsNoTracking()
            .Join(_aegis.Roles.AsNoTracking(), ur => ur.RoleId, r => r.Id, (ur, r) => new { ur.UserId, r.Name })
            .Where(x => ids.Contains(x.UserId))
            .ToListAsync(ct);

        var ownedBy = owned.GroupBy(o => o.OwnerUserId).ToDictionary(g => g.Key, g => g.Select(x => x.Name).ToList());
        var membersBy = memberships.GroupBy(m => m.AegisUserId).ToDictionary(g => g.Key, g => g.Select(x => x.Name).ToList());
        var partnerIds = partners.ToHashSet();
        // A role assigned twice is listed once.
        var rolesBy = roles.GroupBy(x => x.UserId).ToDictionary(g => g.Key, g => g.Select(x => x.Name).Distinct().OrderBy(n => n).ToList());

        // Example: a user who owns Acme and is an active member of Acme and Beta gets both
        // business flags true and the names [Acme, Beta].
        return ids.ToDictionary(id => id, id =>
        {
            var ownerList = ownedBy.GetValueOrDefault(id) ?? [];
            var member = membersBy.GetValueOrDefault(id) ?? [];
            return new AuditActorContextDto(
                id,
                partnerIds.Contains(id),
                ownerList.Count > 0 || member.Count > 0,
                ownerList.Count > 0,
                ownerList.Concat(member).Distinct().OrderBy(n => n).ToList(),
                rolesBy.GetValueOrDefault(id) ?? []);
        });
    }

    /// <summary>
    /// No IsDeleted check is applied here, so soft-deleted businesses still supply names. An id
    /// with no matching business is simply absent from the map.
    /// </summary>
    private async Task<Dictionary<Guid, string>> TenantNamesAsync(IReadOnlyList<Guid> ids, CancellationToken ct)
    {
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        return await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => ids.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);
    }

    /// <summary>
    /// Exclude is set only for the unscoped case, where the ids are all users tied to a live
    /// business.
    /// </summary>
    private sealed record ActorSet(IReadOnlyList<Guid> Ids, bool Exclude);

    /// <summary>
    /// The kind is trimmed and matched case-insensitively, so " Partner " works like "partner".
    /// Partner gives every user id linked to an affiliate. Unscoped gives the active members and
    /// owners of live businesses, flagged Exclude.
    /// </summary>
    private async Task<ActorSet?> ResolveActorKindAsync(string? actorKind, CancellationToken ct)
    {
        switch (actorKind?.Trim().ToLowerInvariant())
        {
            case "partner":
            {
                var ids = await _db.Affiliates.AsNoTracking()
                    .Where(a => a.UserId != null)
                    .Select(a => a.UserId!.Value)
                    .Distinct()
                    .ToListAsync(ct);
                return new ActorSet(ids, false);
            }
            case "unscoped":
            {
                var members = (await _db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
                    .Where(m => m.IsActive)
                    .Select(m => m.AegisUserId)
                    .Distinct()
                    .ToListAsync(ct)).ToHashSet();
                var owners = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
                    .Where(b => !b.IsDeleted)
                    .Select(b => b.OwnerUserId)
                    .Distinct()
                    .ToListAsync(ct);
                // Merges the owners into the member set, so a user who is both appears once.
                members.UnionWith(owners);
                return new ActorSet(members.ToList(), true);
            }
            default:
                return null;
        }
    }
}
