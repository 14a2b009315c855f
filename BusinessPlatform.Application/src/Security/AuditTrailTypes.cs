/*
 * Defines immutable records for a single audit trail row and for a set of optional criteria over
 * such rows.
 */
namespace BusinessPlatform.Application.Security;

/// <summary>
/// Before and After are held as plain strings rather than typed objects.
/// </summary>
public sealed record AuditTrailRowDto(
    Guid Id,
    string Action,
    string ActionName,
    Guid? ActorId,
    string ActorName,
    string? EntityName,
    string? EntityId,
    string? Ip,
    string? UserAgent,
    string? Route,
    int? StatusCode,
    long? DurationMs,
    string? Description,
    string? Before,
    string? After,
    Guid? TenantId,
    string? TenantName,
    AuditActorContextDto Actor,
    DateTimeOffset CreatedAt);

/// <summary>
/// Every criterion is nullable, and From and To are dates without a time of day.
/// </summary>
public sealed record AuditTrailFilter(
    string? Search,
    Guid? ActorId,
    string? Kind,
    string? Scope,
    string? ActorKind,
    DateOnly? From,
    DateOnly? To);
