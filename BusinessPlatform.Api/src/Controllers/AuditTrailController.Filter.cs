using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Enums;
using BusinessPlatform.Application.Security;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

public sealed partial class AuditTrailController
{
    /// <summary>
    /// Narrows the audit log to the list's criteria. Search matches the action name, actor, entity,
    /// route and description; Kind is an <see cref="AuditAction"/> name or a free-text action name;
    /// Scope "platform" keeps rows with no tenant and "business" rows within one; From and To are
    /// whole UTC days, both inclusive; a resolved actor set keeps (or, when Exclude, drops) its users.
    /// </summary>
    private static IQueryable<AuditLog> Apply(IQueryable<AuditLog> query, AuditTrailFilter f, ActorSet? actors)
    {
        if (!string.IsNullOrWhiteSpace(f.Search))
        {
            var like = $"%{f.Search.Trim()}%";
            query = query.Where(l =>
                EF.Functions.ILike(l.ActionName ?? "", like)
                || EF.Functions.ILike(l.ActorName ?? "", like)
                || EF.Functions.ILike(l.EntityName ?? "", like)
                || EF.Functions.ILike(l.EntityId ?? "", like)
                || EF.Functions.ILike(l.Route ?? "", like)
                || EF.Functions.ILike(l.Description ?? "", like));
        }

        if (f.ActorId is Guid actorId)
            query = query.Where(l => l.ActorId == actorId);

        if (!string.IsNullOrWhiteSpace(f.Kind))
        {
            var kind = f.Kind.Trim();
            if (Enum.TryParse<AuditAction>(kind, ignoreCase: true, out var action) && !int.TryParse(kind, out _))
                query = query.Where(l => l.Action == action || l.ActionName == kind);
            else
                query = query.Where(l => l.ActionName == kind);
        }

        switch (f.Scope?.Trim().ToLowerInvariant())
        {
            case "platform":
                query = query.Where(l => l.TenantId == null);
                break;
            case "business":
                query = query.Where(l => l.TenantId != null);
                break;
        }

        if (f.From is DateOnly from)
        {
            var start = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            query = query.Where(l => l.CreatedAt >= start);
        }

        if (f.To is DateOnly to)
        {
            var end = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            query = query.Where(l => l.CreatedAt < end);
        }

        if (actors is not null)
        {
            var ids = actors.Ids;
            query = actors.Exclude
                ? query.Where(l => l.ActorId != null && !ids.Contains(l.ActorId.Value))
                : query.Where(l => l.ActorId != null && ids.Contains(l.ActorId.Value));
        }

        return query;
    }
}
