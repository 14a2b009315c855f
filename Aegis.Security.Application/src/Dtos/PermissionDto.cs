namespace Aegis.Security.Application.Dtos;

/// <summary>
/// Data transfer object for permissions.
/// </summary>
/// <param name="Id">The unique identifier of the permission.</param>
/// <param name="Name">The system name of the permission.</param>
/// <param name="DisplayName">The human-readable display name of the permission.</param>
/// <param name="Description">The optional description of the permission.</param>
/// <param name="ModuleId">The optional module identifier associated with the permission.</param>
/// <param name="IsSystem">Indicates whether the permission is a system-defined permission.</param>
public sealed record PermissionDto(
    Guid Id,
    string Name,
    string DisplayName,
    string? Description,
    Guid? ModuleId,
    bool IsSystem);
