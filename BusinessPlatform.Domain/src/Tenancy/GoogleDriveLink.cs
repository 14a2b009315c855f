using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Tenancy;

/// <summary>
/// The Drive folder a business backs up into. RefreshTokenProtected is sealed by IDataProtector at the
/// service boundary, never stored in the clear.
/// </summary>
public class GoogleDriveLink : AuditableEntity
{
    public Guid BusinessId { get; set; }
    public Guid OwnerUserId { get; set; }
    public string AccountEmail { get; set; } = null!;
    public string? FolderId { get; set; }
    /// <summary>
    /// Holds only the protected form of the token. An empty string means no token has been stored.
    /// </summary>
    public string RefreshTokenProtected { get; set; } = "";
    public DateTimeOffset ConnectedAtUtc { get; set; }

    public DateTimeOffset? LastBackupAtUtc { get; set; }
    public long? LastBackupBytes { get; set; }
    public long? LastBackupVersion { get; set; }

    /// <summary>
    /// The scheduler reads this together with RunRequested. FailedAttempts and LastError keep the
    /// most recent failure for display.
    /// </summary>
    public DateTimeOffset NextAttemptAtUtc { get; set; }
    public bool RunRequested { get; set; }
    public int FailedAttempts { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset? LastErrorAtUtc { get; set; }
}
