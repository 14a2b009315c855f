using Microsoft.AspNetCore.Http;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The multipart body of a <c>POST /api/businesses/{id}/backup/restore</c>.
/// </summary>
/// <remarks>
/// A form, not a JSON body, because it carries the (potentially large) <c>.bsnap</c> file itself —
/// the rest of this controller's write endpoints are JSON and this one is the odd one out.
/// </remarks>
public sealed class RestoreBackupForm
{
    /// <summary>The <c>.bsnap</c> backup to restore (from <see cref="BusinessesController.DownloadBackup"/>, or exported from any business).</summary>
    public IFormFile? File { get; set; }

    /// <summary>
    /// The name of the business being restored INTO, typed by the owner. The case-sensitive tripwire
    /// that keeps a restore a conscious act.
    /// </summary>
    public string? ConfirmName { get; set; }

    /// <summary>
    /// This defaults to true when the form omits the field, which yields the shorter one-table list
    /// in RestoreBackup.
    /// </summary>
    public bool RestoreBusinessDetails { get; set; } = true;
}
