namespace BusinessPlatform.Domain.Entities.Identity.Enums;

/// <summary>A user's role; only a <see cref="Driver"/> may take a vehicle's first assignment.</summary>
public enum UserRole
{
    User = 0,
    Driver = 1,
    Admin = 2,
}
