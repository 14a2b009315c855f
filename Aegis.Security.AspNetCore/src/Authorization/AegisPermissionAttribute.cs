using Microsoft.AspNetCore.Authorization;

namespace Aegis.Security.AspNetCore.Authorization;

/// <summary>
/// Marks a controller or action as requiring an Aegis permission. This attribute is
/// sugar for the policy "AegisPerm:any:&lt;code&gt;" or "AegisPerm:all:&lt;c1,c2&gt;".
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
public sealed class AegisPermissionAttribute : AuthorizeAttribute
{
    public const string PolicyPrefix = "AegisPerm:";

    /// <summary>
    /// Builds the policy name that AegisPolicyProvider parses. Multiple codes are comma-separated,
    /// for example "AegisPerm:all:a.read,b.write".
    /// </summary>
    public AegisPermissionAttribute(string permission, string mode = "any")
    {
        Permission = permission;
        Mode = mode;
        // Mode is embedded as given; only "all", compared case-insensitively, means all, and every
        // other value means any.
        Policy = $"{PolicyPrefix}{mode}:{permission}";
    }

    public string Permission { get; }
    public string Mode { get; }
    public string? Resource { get; set; }
}
