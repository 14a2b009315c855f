using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Branches;

public class Branch : TenantSoftDeleteEntity
{
    /// <summary>
    /// Name and contact details shown for the branch.
    /// </summary>
    public string Name { get; set; } = null!;
    public string? Code { get; set; }
    public string? AddressLine { get; set; }
    public string? Phone { get; set; }

    /// <summary>Optional lead-in typed before a bill's number; null keeps plain digits.</summary>
    public string? NumberPrefix { get; set; }

    /// <summary>
    /// IsDefault marks the default branch; IsActive hides a branch without deleting it.
    /// </summary>
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
}
