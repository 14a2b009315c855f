using System;

namespace Aegis.Security.Application.Dtos;

/// <summary>
/// DTO de listagem/consulta para logs de auditoria.
/// Contém apenas campos informativos (não usar para upsert).
/// </summary>
public sealed record AuditLogDto(
    Guid Id,
    string Action,
    Guid? ActorId,
    string? ActorName,
    string EntityName,
    string? EntityId,
    string Ip,
    string Route,
    int? StatusCode,
    long? DurationMs,
    DateTimeOffset CreatedAt,
    string? Description
);
