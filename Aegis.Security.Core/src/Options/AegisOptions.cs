/*
 * Plain settings classes nested under one root, AegisOptions. Every section property of the root
 * and of ExternalProvidersOptions starts as a new instance, so a default AegisOptions has no null
 * sections. Public setters let a whole section or value be replaced. The classes only hold values:
 * nothing in them checks ranges or keeps related settings consistent with each other.
 */
using Aegis.Security.Core.Enums;

namespace Aegis.Security.Core.Options;

public sealed class AegisOptions
{
    public DatabaseOptions Database { get; set; } = new();
    public CacheOptions Cache { get; set; } = new();
    public JwtOptions Jwt { get; set; } = new();
    public AuthenticationOptions Authentication { get; set; } = new();
    public PasswordOptions Password { get; set; } = new();
    public LockoutOptions Lockout { get; set; } = new();
    public ExternalProvidersOptions ExternalProviders { get; set; } = new();
    public RouteDiscoveryOptions RouteDiscovery { get; set; } = new();
    public AuditOptions Audit { get; set; } = new();
    public RateLimitOptions RateLimit { get; set; } = new();
    public DefaultSuperAdminOptions DefaultSuperAdmin { get; set; } = new();
    public bool MultiTenant { get; set; } = false;
    public string RoutePrefix { get; set; } = "/api/aegis";
    public bool AutoMigrate { get; set; } = true;
    public bool SeedDefaults { get; set; } = true;
}

public sealed class DatabaseOptions
{
    public DbProvider Provider { get; set; } = DbProvider.Sqlite;
    /// <summary>
    /// Null by default, while ConnectionStringName always has a value, "AegisDb" unless it is
    /// changed.
    /// </summary>
    public string? ConnectionString { get; set; }
    public string ConnectionStringName { get; set; } = "AegisDb";
    public string Schema { get; set; } = "aegis";
}

public sealed class CacheOptions
{
    /// <summary>
    /// Has no initializer, so it defaults to the zero-valued member of CacheProvider.
    /// </summary>
    public CacheProvider Provider { get; set; }
    public string InstanceName { get; set; } = "aegis:";
    public string? ConnectionString { get; set; }
    public int DefaultTtlMinutes { get; set; } = 30;
}

public sealed class JwtOptions
{
    /// <summary>
    /// Has no initializer, so it defaults to the zero-valued member of PermissionEncoding.
    /// </summary>
    public PermissionEncoding PermissionEncoding { get; set; }
    public string Algorithm { get; set; } = "HS256";
    /// <summary>
    /// The key and both key paths default to null, so no key material is configured unless it is
    /// set.
    /// </summary>
    public string? SymmetricKey { get; set; }
    public string? PrivateKeyPath { get; set; }
    public string? PublicKeyPath { get; set; }
    public string? PreviousPublicKeyPath { get; set; }
    public string Issuer { get; set; } = "Aegis";
    public string Audience { get; set; } = "Aegis";
    /// <summary>
    /// Lifetimes use different units: 15 minutes for access tokens, 14 days for refresh tokens and
    /// 30 seconds of clock skew.
    /// </summary>
    public int AccessTokenMinutes { get; set; } = 15;
    public int RefreshTokenDays { get; set; } = 14;
    public int ClockSkewSeconds { get; set; } = 30;
    public string Kid { get; set; } = "aegis-v1";
}

public sealed class AuthenticationOptions
{
    /// <summary>
    /// Defaults to a single mode, "Jwt", and a new array is created for each instance.
    /// </summary>
    public string[] Modes { get; set; } = ["Jwt"];
    public bool RequireConfirmedEmail { get; set; } = false;
    public string CookieName { get; set; } = "aegis.auth";
    public int CookieExpiryDays { get; set; } = 14;
}

public sealed class PasswordOptions
{
    public int MinLength { get; set; } = 10;
    public bool RequireMixedCase { get; set; } = true;
    public bool RequireDigit { get; set; } = true;
    public bool RequireSymbol { get; set; } = true;
    public int HistoryDepth { get; set; } = 5;
    public bool CheckHibp { get; set; } = false;
}

public sealed class LockoutOptions
{
    /// <summary>
    /// Defaults are 5 failures, a 15-minute window and a 30-minute lockout. These are separate
    /// integers.
    /// </summary>
    public int MaxFailures { get; set; } = 5;
    public int WindowMinutes { get; set; } = 15;
    public int LockoutMinutes { get; set; } = 30;
    public bool UseExponentialBackoff { get; set; } = true;
}

public sealed class ExternalProvidersOptions
{
    public ExternalProviderConfig Google { get; set; } = new();
    public ExternalProviderConfig Facebook { get; set; } = new();
    public ExternalProviderConfig Microsoft { get; set; } = new();
    public ExternalProviderConfig GitHub { get; set; } = new();
    public ExternalProviderConfig LinkedIn { get; set; } = new();
    public AppleProviderConfig Apple { get; set; } = new();
    public bool AutoProvision { get; set; } = true;
    public bool AutoLink { get; set; } = true;
    public string DefaultRoleOnProvision { get; set; } = "User";
}

/// <summary>
/// Holds both ClientId/ClientSecret and AppId/AppSecret pairs, all null by default. Enabled is
/// false, so every provider starts off.
/// </summary>
public class ExternalProviderConfig
{
    public bool Enabled { get; set; } = false;
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? AppId { get; set; }
    public string? AppSecret { get; set; }
}

/// <summary>
/// Adds team, key and private key path fields on top of the shared provider fields.
/// </summary>
public sealed class AppleProviderConfig : ExternalProviderConfig
{
    public string? TeamId { get; set; }
    public string? KeyId { get; set; }
    public string? PrivateKeyPath { get; set; }
}

public sealed class RouteDiscoveryOptions
{
    public bool Enabled { get; set; } = true;
    public bool RunOnStartup { get; set; } = true;
    /// <summary>
    /// Starts as an empty array.
    /// </summary>
    public string[] ScanAssemblies { get; set; } = [];
}

public sealed class AuditOptions
{
    public bool Enabled { get; set; } = true;
    public int RetentionDays { get; set; } = 365;
    public bool IncludeReadOperations { get; set; } = false;
}

public sealed class RateLimitOptions
{
    public bool Enabled { get; set; } = true;
    public int RequestsPerMinute { get; set; } = 120;
    public int LoginRequestsPerMinute { get; set; } = 10;
}

public sealed class DefaultSuperAdminOptions
{
    public string Email { get; set; } = "superadmin@aegis.local";
    public string UserName { get; set; } = "superadmin";
    /// <summary>
    /// Null by default, unlike the user name and email, which have built-in values.
    /// </summary>
    public string? Password { get; set; }
}
