using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Aegis.Security.Infrastructure.Persistence;

// Picked up by AegisDbContext.OnModelCreating (ApplyConfigurationsFromAssembly). Table names come
// from the context's DbSet names in the "aegis" schema, as the raw SQL of the migration service
// expects.

/// <summary>
/// Soft-deleted rows (IsDeleted, set by AegisSaveChangesInterceptor) are hidden from every query;
/// IgnoreQueryFilters brings them back.
/// </summary>
public abstract class AegisEntityConfiguration<T> : IEntityTypeConfiguration<T> where T : AegisEntity<Guid>
{
    public virtual void Configure(EntityTypeBuilder<T> b) => b.HasQueryFilter(e => !e.IsDeleted);
}

public sealed class AegisUserConfiguration : AegisEntityConfiguration<AegisUser>
{
    public override void Configure(EntityTypeBuilder<AegisUser> b)
    {
        base.Configure(b);
        // Lengths the tombstoning in AegisUser.ReleaseIdentifiers clamps to; the unique pair is
        // kept for deleted rows too, which is why erasure tombstones it.
        b.Property(u => u.UserName).HasMaxLength(256);
        b.Property(u => u.NormalizedUserName).HasMaxLength(256);
        b.Property(u => u.Email).HasMaxLength(320);
        b.Property(u => u.NormalizedEmail).HasMaxLength(320);
        b.Property(u => u.DisplayName).HasMaxLength(256);
        b.Property(u => u.AvatarUrl).HasMaxLength(1024);
        b.HasIndex(u => u.NormalizedUserName).IsUnique();
        b.HasIndex(u => u.NormalizedEmail).IsUnique();
    }
}

public sealed class RefreshTokenConfiguration : AegisEntityConfiguration<RefreshToken>
{
    public override void Configure(EntityTypeBuilder<RefreshToken> b)
    {
        base.Configure(b);
        b.Property(t => t.DeviceName).HasMaxLength(128);
        b.HasIndex(t => t.TokenHash);
    }
}

public sealed class AegisPolicyConfiguration : AegisEntityConfiguration<AegisPolicy>
{
    public override void Configure(EntityTypeBuilder<AegisPolicy> b)
    {
        base.Configure(b);
        b.HasIndex(p => new { p.TenantId, p.Name }).IsUnique();
        b.HasMany(p => p.Rules).WithOne().HasForeignKey(r => r.PolicyId).OnDelete(DeleteBehavior.Cascade);
    }
}

public sealed class AegisPolicyRuleConfiguration : AegisEntityConfiguration<AegisPolicyRule>
{
    public override void Configure(EntityTypeBuilder<AegisPolicyRule> b)
    {
        base.Configure(b);
        b.HasIndex(r => new { r.PolicyId, r.Order });
    }
}

public sealed class AegisRoleConfiguration : AegisEntityConfiguration<AegisRole> { }
public sealed class AegisPermissionConfiguration : AegisEntityConfiguration<AegisPermission> { }
public sealed class AegisClaimConfiguration : AegisEntityConfiguration<AegisClaim> { }
public sealed class AegisModuleConfiguration : AegisEntityConfiguration<AegisModule> { }
public sealed class AegisMenuConfiguration : AegisEntityConfiguration<AegisMenu> { }
public sealed class AegisRouteConfiguration : AegisEntityConfiguration<AegisRoute> { }
public sealed class ExternalLoginConfiguration : AegisEntityConfiguration<ExternalLogin> { }
public sealed class LoginAttemptConfiguration : AegisEntityConfiguration<LoginAttempt> { }
public sealed class AuditLogConfiguration : AegisEntityConfiguration<AuditLog> { }

/// <summary>Join rows: keyed by the pair they link; deleted for real, not soft-deleted.</summary>
public sealed class AegisJoinConfigurations :
    IEntityTypeConfiguration<UserRole>, IEntityTypeConfiguration<UserPermission>,
    IEntityTypeConfiguration<RolePermission>, IEntityTypeConfiguration<MenuRole>,
    IEntityTypeConfiguration<MenuPermission>, IEntityTypeConfiguration<RoutePolicy>,
    IEntityTypeConfiguration<MenuPolicy>, IEntityTypeConfiguration<RolePolicy>,
    IEntityTypeConfiguration<RoutePermission>, IEntityTypeConfiguration<RouteRole>
{
    public void Configure(EntityTypeBuilder<UserRole> b) => b.HasKey(x => new { x.UserId, x.RoleId });
    public void Configure(EntityTypeBuilder<UserPermission> b) => b.HasKey(x => new { x.UserId, x.PermissionId });
    public void Configure(EntityTypeBuilder<RolePermission> b) => b.HasKey(x => new { x.RoleId, x.PermissionId });
    public void Configure(EntityTypeBuilder<MenuRole> b) => b.HasKey(x => new { x.MenuId, x.RoleId });
    public void Configure(EntityTypeBuilder<MenuPermission> b) => b.HasKey(x => new { x.MenuId, x.PermissionId });
    public void Configure(EntityTypeBuilder<RoutePolicy> b) => b.HasKey(x => new { x.RouteId, x.PolicyId });
    public void Configure(EntityTypeBuilder<MenuPolicy> b) => b.HasKey(x => new { x.MenuId, x.PolicyId });
    public void Configure(EntityTypeBuilder<RolePolicy> b) => b.HasKey(x => new { x.RoleId, x.PolicyId });

    // A route requirement names its permission or role by id or by name alone (the id may be
    // null), so these rows carry a key of their own.
    public void Configure(EntityTypeBuilder<RoutePermission> b)
    {
        b.Property<Guid>("Id");
        b.HasKey("Id");
        b.HasOne(x => x.Permission).WithMany().HasForeignKey(x => x.PermissionId).IsRequired(false);
    }

    public void Configure(EntityTypeBuilder<RouteRole> b)
    {
        b.Property<Guid>("Id");
        b.HasKey("Id");
        b.HasOne(x => x.Role).WithMany().HasForeignKey(x => x.RoleId).IsRequired(false);
    }
}
