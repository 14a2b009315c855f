using System;
using System.Collections.Generic;

namespace Aegis.Security.Application.Dtos;

/// <summary>
/// DTO de listagem de rota de API.
/// </summary>
public sealed record RouteDto(
    Guid Id,
    string HttpMethod,
    string Template,
    string? Area,
    string? ControllerName,
    string? ActionName,
    string? DisplayName,
    bool AllowAnonymous,
    bool IsActive,
    DateTimeOffset DiscoveredAt,
    DateTimeOffset? LastSeenAt,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<string> Roles,
    bool IsFrontend = false,
    IReadOnlyList<Guid>? PolicyIds = null
);
