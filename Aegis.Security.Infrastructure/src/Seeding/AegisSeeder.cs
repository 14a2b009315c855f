/*
 * Seeds the security store with a system module, permissions, three roles, a default super-admin
 * user and an admin menu tree. Each item is first looked up and created only if absent, so
 * repeated runs add nothing new. SeedAsync runs the steps in a fixed order. The module comes first
 * because permissions and menus carry its Id. Permissions come before roles because role grants
 * read permissions back from the database. Roles come before the user because the user is linked
 * to the SuperAdmin role fetched by name.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Constants;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Enums;
using Aegis.Security.Core.Options;
using Aegis.Security.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;

namespace Aegis.Security.Infrastructure.Seeding;

/// <summary>
/// Idempotent seed: system module, base permissions, default roles, the default
/// SuperAdmin user, and the built-in management menu tree.
/// </summary>
public sealed class AegisSeeder : IAegisSeeder
{
    private readonly AegisDbContext _db;
    private readonly IPasswordHasher _hasher;
    private readonly IAegisClock _clock;
    private readonly AegisOptions _opts;
    private readonly ILogger<AegisSeeder> _log;

    public AegisSeeder(
        AegisDbContext db,
        IPasswordHasher hasher,
        IAegisClock clock,
        IOptions<AegisOptions> opts,
        ILogger<AegisSeeder> log)
    {
        _db = db; _hasher = hasher; _clock = clock; _opts = opts.Value; _log = log;
    }

    public async Task SeedAsync(CancellationToken ct = default)
    {
        var module = await SeedAegisModuleAsync(ct);
        await SeedPermissionsAsync(module, ct);
        await SeedRolesAsync(ct);
        await SeedDefaultSuperAdminAsync(ct);
        await SeedMenusAsync(module, ct);
        await _db.SaveChangesAsync(ct);
    }

    private async Task<AegisModule> SeedAegisModuleAsync(CancellationToken ct)
    {
        const string name = "aegis-security";
        // Looks up by exact name; a found row is returned unchanged, so the display name, icon or
        // order given here are not applied to an existing module.
        var module = await _db.Modules.FirstOrDefaultAsync(m => m.Name == name, ct);
        if (module is null)
        {
            module = new AegisModule
            {
                Id = Guid.NewGuid(), Name = name, DisplayName = "Aegis Security",
                Description = "Built-in Aegis Security administration.",
                Icon = "shield", Order = 1000, IsSystem = true
            };
            _db.Modules.Add(module);
            // Saved at once so the row exists in the database before later steps reference
            // module.Id.
            await _db.SaveChangesAsync(ct);
        }
        return module;
    }

    private async Task SeedPermissionsAsync(AegisModule module, CancellationToken ct)
    {
        // Holds the names already stored, compared ordinally and so case-sensitively; names
        // created in the loops below are added too, so a name listed twice is inserted only once.
        var existing = new HashSet<string>(
            await _db.Permissions.Select(p => p.Name).ToListAsync(ct), StringComparer.Ordinal);
        // One timestamp is shared by every permission created in this run.
        var now = _clock.UtcNow;

        // Generic verbs (system) then the Aegis.* management permissions.
        foreach (var g in GenericPermissions.All)
        {
            if (existing.Contains(g)) continue;
            // Generic verbs are created without a ModuleId; only the management permissions below
            // are tied to the module.
            _db.Permissions.Add(new AegisPermission
            {
                Id = Guid.NewGuid(), Name = g, DisplayName = g,
                Description = "Generic action verb.", IsSystem = true, CreatedAt = now
            });
            existing.Add(g);
        }
        foreach (var p in AegisPermissions.All)
        {
            if (existing.Contains(p)) continue;
            _db.Permissions.Add(new AegisPermission
            {
                Id = Guid.NewGuid(), Name = p, DisplayName = p,
                Description = "Aegis management permission.",
                ModuleId = module.Id, IsSystem = true, CreatedAt = now
            });
            existing.Add(p);
        }

        // Must be saved here, because SeedRolesAsync reads permissions with a database query,
        // which would not return rows only added to the context.
        await _db.SaveChangesAsync(ct);
    }

    private async Task SeedRolesAsync(CancellationToken ct)
    {
        var superAdmin = await EnsureRoleAsync("SuperAdmin", "Super Administrator",
            "Full unrestricted access.", isSystem: true, ct);
        var admin = await EnsureRoleAsync("Admin", "Administrator",
            "Aegis administrator with most permissions.", isSystem: true, ct);
        var user = await EnsureRoleAsync("User", "User", "Standard authenticated user.",
            isSystem: true, ct);
        // Persists any new roles before grant rows that reference their Ids are added.
        await _db.SaveChangesAsync(ct);

        var allPerms = await _db.Permissions.ToListAsync(ct);

        // SuperAdmin -> every permission.
        await GrantAllPermissionsAsync(superAdmin, allPerms, ct);

        // Admin -> Aegis management permissions except permission and role deletion.
        var adminPerms = allPerms.Where(p => p.Name.StartsWith("Aegis.", StringComparison.Ordinal)
            && p.Name != "Aegis.Permission.Delete"
            && p.Name != "Aegis.Role.Delete").ToList();
        // For example, Aegis.User.List passes the filter, Aegis.Role.Delete is dropped, and any
        // name without the Aegis. prefix is left out.
        await GrantAllPermissionsAsync(admin, adminPerms, ct);

        // User role: no default grants.

        await _db.SaveChangesAsync(ct);
    }

    private async Task<AegisRole> EnsureRoleAsync(
        string name, string display, string desc, bool isSystem, CancellationToken ct)
    {
        // Matching on the upper-invariant form means "superadmin" and "SuperAdmin" find the same
        // row; an existing role keeps its stored display name, description and IsSystem flag.
        var normalized = name.ToUpperInvariant();
        var role = await _db.Roles.FirstOrDefaultAsync(r => r.NormalizedName == normalized, ct);
        if (role is null)
        {
            role = new AegisRole
            {
                Id = Guid.NewGuid(), Name = name, NormalizedName = normalized,
                DisplayName = display, Description = desc, IsSystem = isSystem,
                CreatedAt = _clock.UtcNow
            };
            // Only added to the context; the caller's SaveChangesAsync writes it.
            _db.Roles.Add(role);
        }
        return role;
    }

    /// <summary>
    /// Adds a grant for each listed permission the role lacks in the database; existing grants,
    /// including ones outside the list, are kept, so a role's grants only grow across runs.
    /// </summary>
    private async Task GrantAllPermissionsAsync(
        AegisRole role, IReadOnlyList<AegisPermission> perms, CancellationToken ct)
    {
        var existing = new HashSet<Guid>(await _db.RolePermissions
            .Where(rp => rp.RoleId == role.Id).Select(rp => rp.PermissionId).ToListAsync(ct));
        foreach (var p in perms)
        {
            if (existing.Contains(p.Id)) continue;
            _db.RolePermissions.Add(new RolePermission
            {
                RoleId = role.Id, PermissionId = p.Id, GrantedAt = _clock.UtcNow
            });
        }
    }

    private async Task SeedDefaultSuperAdminAsync(CancellationToken ct)
    {
        var cfg = _opts.DefaultSuperAdmin;
        var normalized = cfg.UserName.ToUpperInvariant();
        // If a user with this normalized name exists, nothing changes: its password, email and
        // roles stay as stored, even if configuration differs.
        if (await _db.Users.AnyAsync(u => u.NormalizedUserName == normalized, ct))
            return;

        // A null or empty configured password switches to a generated one, which is reported only
        // through the log below.
        var generated = string.IsNullOrEmpty(cfg.Password);
        var password = generated ? GenerateRandomPassword() : cfg.Password!;

        var user = new AegisUser
        {
            Id = Guid.NewGuid(),
            UserName = cfg.UserName,
            NormalizedUserName = normalized,
            Email = cfg.Email,
            NormalizedEmail = cfg.Email.ToUpperInvariant(),
            DisplayName = "Super Administrator",
            EmailConfirmed = true,
            PasswordHash = _hasher.Hash(password),
            SecurityStamp = Guid.NewGuid().ToString("N"),
            ConcurrencyStamp = Guid.NewGuid().ToString("N"),
            Status = UserStatus.Active,
            LockoutEnabled = false,
            CreatedAt = _clock.UtcNow
        };
        _db.Users.Add(user);

        // SeedRolesAsync runs earlier and saves this role; without it FirstAsync would throw and
        // the user would not be saved.
        var role = await _db.Roles.FirstAsync(
            r => r.NormalizedName == "SuperAdmin".ToUpperInvariant(), ct);
        _db.UserRoles.Add(new UserRole
        {
            UserId = user.Id, RoleId = role.Id, AssignedAt = _clock.UtcNow
        });

        // The user and its role link are written together in this one call.
        await _db.SaveChangesAsync(ct);

        // Logged only after the save succeeds, so the password shown belongs to a stored account.
        if (generated)
        {
            _log.LogWarning("=================================================================================");
            _log.LogWarning(" Aegis.Security generated a one-time SuperAdmin password (saving was NOT requested).");
            _log.LogWarning(" Username: {User}", cfg.UserName);
            _log.LogWarning(" Password: {Password}", password);
            _log.LogWarning(" Change it immediately and configure Aegis:DefaultSuperAdmin:Password in production.");
            _log.LogWarning("=================================================================================");
        }
    }

    private async Task SeedMenusAsync(AegisModule module, CancellationToken ct)
    {
        // Only the root name is checked: once the root exists, no child is added, even if some are
        // missing or new ones are listed below.
        if (await _db.Menus.AnyAsync(m => m.Name == "aegis-admin", ct)) return;

        var root = new AegisMenu
        {
            Id = Guid.NewGuid(), Name = "aegis-admin", DisplayName = "Aegis Administration",
            Icon = "shield", ModuleId = module.Id, Order = 1000, IsVisible = true
        };
        _db.Menus.Add(root);

        // Each call runs a synchronous, untracked query for the permission by exact name; if none
        // is found, the menu is still created with RequiredPermission set but without a
        // MenuPermission link.
        AegisMenu Add(string name, string display, string url, string permission, int sortOrder)
        {
            var permId = _db.Permissions.AsNoTracking()
                .FirstOrDefault(p => p.Name == permission)?.Id;
            var m = new AegisMenu
            {
                Id = Guid.NewGuid(), ParentId = root.Id, Name = name,
                DisplayName = display, Url = url, ModuleId = module.Id,
                Order = sortOrder, IsVisible = true, RequiredPermission = permission
            };
            if (permId is { } pid)
                m.MenuPermissions.Add(new MenuPermission
                {
                    MenuId = m.Id, PermissionId = pid, PermissionName = permission
                });
            // Root and children are only added to the context; the final SaveChangesAsync in
            // SeedAsync writes them.
            _db.Menus.Add(m);
            return m;
        }

        // Order values run from 10 to 70, with Policies at 65 placed between Routes and Audit Log.
        Add("aegis-users", "Users", "/aegis/users", "Aegis.User.List", 10);
        Add("aegis-roles", "Roles", "/aegis/roles", "Aegis.Role.List", 20);
        Add("aegis-permissions", "Permissions", "/aegis/permissions", "Aegis.Permission.List", 30);
        Add("aegis-modules", "Modules", "/aegis/modules", "Aegis.Module.List", 40);
        Add("aegis-menus", "Menus", "/aegis/menus", "Aegis.Menu.List", 50);
        Add("aegis-routes", "Routes", "/aegis/routes", "Aegis.Route.List", 60);
        Add("aegis-policies", "Policies", "/aegis/policies", "Aegis.Policy.List", 65);
        Add("aegis-audit", "Audit Log", "/aegis/audit", "Aegis.Audit.Read", 70);
    }

    /// <summary>
    /// Builds a 20-character password: each of 20 cryptographically random bytes b selects chars[b
    /// % chars.Length].
    /// </summary>
    private static string GenerateRandomPassword()
    {
        const string chars = "ABCDEFGHJKMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789!@#$%^&*";
        return new string(RandomNumberGenerator.GetBytes(20)
            .Select(b => chars[b % chars.Length]).ToArray());
    }
}
