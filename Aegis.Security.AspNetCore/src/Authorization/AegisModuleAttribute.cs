namespace Aegis.Security.AspNetCore.Authorization;

/// <summary>
/// Optional controller-level metadata that overrides the auto-derived module name
/// used by the route discovery service. Useful for nested API namespaces or
/// when you want controller name ≠ module name.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class AegisModuleAttribute : Attribute
{
    /// <summary>
    /// Name defaults to a slug of DisplayName: "User Admin" becomes "user-admin".
    /// </summary>
    public AegisModuleAttribute(string displayName, string? name = null, string? icon = null)
    {
        DisplayName = displayName;
        Name = name ?? displayName.Replace(' ', '-').ToLowerInvariant();
        Icon = icon;
    }

    public string Name { get; }
    public string DisplayName { get; }
    public string? Icon { get; }
}
