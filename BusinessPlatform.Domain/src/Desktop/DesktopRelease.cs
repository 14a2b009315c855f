/*
 * Describes one app release: version, flavor, channel, file key, name, size and SHA-512 hash,
 * English and Bengali notes, a store link, a publish flag and time, and a download count.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Desktop;

public class DesktopRelease : AuditableEntity
{
    public string Version { get; set; } = default!;
    /// <summary>
    /// A new release defaults to the lifetime flavor on the stable channel and starts unpublished.
    /// </summary>
    public string Flavor { get; set; } = "lifetime";
    public string Channel { get; set; } = "stable";

    public string? FileKey { get; set; }
    public string? FileName { get; set; }
    public long SizeBytes { get; set; }
    public string? Sha512 { get; set; }

    public string? NotesEn { get; set; }
    public string? NotesBn { get; set; }
    public string? StoreUrl { get; set; }

    public bool IsPublished { get; set; }
    public DateTimeOffset? PublishedAtUtc { get; set; }
    public int Downloads { get; set; }
}
