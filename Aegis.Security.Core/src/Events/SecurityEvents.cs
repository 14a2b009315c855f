namespace Aegis.Security.Core.Events;

/// <summary>Raised after a user row is stored.</summary>
public sealed record UserCreatedEvent(Guid UserId) : IDomainEvent
{
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
}

/// <summary>Raised after a user's SecurityStamp changed; NewStamp is the stored value.</summary>
public sealed record SecurityStampChangedEvent(Guid UserId, string? NewStamp) : IDomainEvent
{
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
}

/// <summary>Raised after a user's role assignments changed.</summary>
public sealed record UserRolesChangedEvent(Guid UserId) : IDomainEvent
{
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
}

/// <summary>Raised after a user's direct grants or denials changed.</summary>
public sealed record UserPermissionsChangedEvent(Guid UserId) : IDomainEvent
{
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
}

/// <summary>Raised after a role's permissions changed; it reaches every holder of the role.</summary>
public sealed record RolePermissionsChangedEvent(Guid RoleId) : IDomainEvent
{
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
}

/// <summary>Raised after a menu changed; a null MenuId means any number of menus.</summary>
public sealed record MenuChangedEvent(Guid? MenuId) : IDomainEvent
{
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
}

/// <summary>Raised after a policy or a policy binding changed; PolicyId is null for bindings.</summary>
public sealed record PolicyChangedEvent(Guid? PolicyId = null) : IDomainEvent
{
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
}
