namespace BusinessPlatform.Application.Security;

/// <summary>"Who can do what" summary of one user.</summary>
public sealed record AuditActorContextDto(
    Guid UserId,
    bool IsPartner,
    bool IsMember,
    bool IsOwner,
    IReadOnlyList<string> Businesses,
    IReadOnlyList<string> Roles);
