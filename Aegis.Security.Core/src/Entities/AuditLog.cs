using Aegis.Security.Core.Enums;

namespace Aegis.Security.Core.Entities;

/// <summary>
/// Sistem üzrə əməliyyatların audit kaydı. Hər login/logout, CRUD, permission dəyişikliyi burada.
/// </summary>
public class AuditLog : AegisEntity<Guid>
{
    /// <summary>
    /// Typed category of the event; ActionName can carry a finer free-text name alongside it.
    /// </summary>
    public AuditAction Action { get; set; }

    public string? ActionName { get; set; }

    /// <summary>
    /// Null when no signed-in user performed the action, such as background or system writes.
    /// </summary>
    public Guid? ActorId { get; set; }

    public string? ActorName { get; set; }

    public string? EntityName { get; set; } // "User", "Role"...

    public string? EntityId { get; set; }

    public string? Ip { get; set; }

    public string? UserAgent { get; set; }

    public string? Route { get; set; } // "POST /api/admin/users"

    public int? StatusCode { get; set; }

    public long? DurationMs { get; set; }

    /// <summary>
    /// Before and After hold snapshots of the entity around the change, either may be null for
    /// creates or deletes.
    /// </summary>
    public string? Before { get; set; } // JSON snapshot

    public string? After { get; set; }

    public string? Description { get; set; }
}
