/*
 * User entity with name, phone and its normalized form, password hash, role, last login time and
 * online flag; the role decides who may become a vehicle's first driver.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Entities.Identity.Enums;

namespace BusinessPlatform.Domain.Entities.Identity;

public sealed class User : AuditableEntity
{
    public string FullName { get; set; } = default!;
    public string PhoneNumber { get; set; } = default!;
    public string NormalizedPhoneNumber { get; set; } = default!;

    public string PasswordHash { get; set; } = default!;

    public UserRole Role { get; set; }

    public DateTime? LastLoginAt { get; set; }

    // Operational online/offline flag toggled by the user from the mobile app.
    public bool IsOnline { get; set; }
}
