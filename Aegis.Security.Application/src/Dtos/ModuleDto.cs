namespace Aegis.Security.Application.Dtos;

/// <summary>
/// Data transfer object for modules.
/// </summary>
/// <param name="Id">The unique identifier of the module.</param>
/// <param name="Name">The system name of the module.</param>
/// <param name="DisplayName">The human-readable display name of the module.</param>
/// <param name="Description">The optional description of the module.</param>
/// <param name="Icon">The optional icon associated with the module.</param>
/// <param name="Order">The display order of the module.</param>
/// <param name="IsSystem">Indicates whether the module is a system-defined module.</param>
public sealed record ModuleDto(
    Guid Id,
    string Name,
    string DisplayName,
    string? Description,
    string? Icon,
    int Order,
    bool IsSystem);
