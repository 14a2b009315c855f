using BusinessPlatform.Desktop.Sync;
using BusinessPlatform.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Desktop;

/// <summary>
/// The desktop's own media bytes — the local copy that makes the
/// machine fast, and makes it work when the cloud server is down or
/// unreachable.
///
/// Files are served straight off the local disk.
///
/// Uploads made from the desktop itself (a logo, a cover) are queued
/// through this rather than written silently, so the change reaches
/// the cloud copy too — otherwise the machine's media would drift from
/// what every other device sees.
/// </summary>
public sealed class LocalFileObjectStorage(
    IOptions<DesktopOptions> options,
    DesktopSyncStore store,
    DesktopSyncState state,
    Microsoft.Extensions.Logging.ILogger<LocalFileObjectStorage> log)
    : IObjectStorage
{
    /// <summary>
    /// The root is normalised once so that Resolve compares full paths in the same form.
    /// </summary>
    private readonly string _root = Path.GetFullPath(options.Value.MediaDirectory);
    private readonly string _publicUrl = options.Value.MediaPublicUrl.TrimEnd('/');

    public async Task PutAsync(string key, Stream content, string contentType,
        CancellationToken ct = default, string? cacheControl = null)
    {
        var path = Resolve(key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Write-then-move, so a reader never sees a half-written file.
        var tmp = path + ".part";
        await using (var file = File.Create(tmp))
            await content.CopyToAsync(file, ct);
        // The move replaces any existing file, so a re-upload of the same key overwrites it.
        File.Move(tmp, path, overwrite: true);

        await QueueAsync(key, op: "put", contentType, ct);
    }

    /// <summary>
    /// A file the cloud handed us, saved WITHOUT being queued back.
    ///
    /// The distinction is the whole design: a locally-made file is
    /// queued so it reaches the cloud, but a cloud-made one already is
    /// the cloud's copy — queueing it back would only upload the same
    /// bytes again.
    /// </summary>
    public async Task PutFromCloudAsync(string key, Stream content, CancellationToken ct = default)
    {
        var path = Resolve(key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name lets two cloud writes of the same key run at once without
        // writing into one shared .part file.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".part";
        await using (var file = File.Create(tmp))
            await content.CopyToAsync(file, ct);
        File.Move(tmp, path, overwrite: true);
    }

    public Stream? OpenRead(string key)
    {
        var path = Resolve(key);
        try
        {
            return File.Exists(path) ? File.OpenRead(path) : null;
        }
        catch (FileNotFoundException)
        {
            // Removed between the check and the open — as good as absent.
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            // The parent folder vanished, which also counts as absent.
            return null;
        }
    }

    public bool Has(string key) => File.Exists(Resolve(key));

    public async Task DeleteAsync(IEnumerable<string> keys, CancellationToken ct = default)
    {
        foreach (var key in keys)
        {
            var path = Resolve(key);
            if (File.Exists(path)) File.Delete(path);
            // The delete is queued even when the file was already missing here, so the cloud copy
            // is still removed.
            await QueueAsync(key, op: "delete", contentType: null, ct);
        }
    }

    public async Task<int> DeleteByPrefixAsync(string prefix, CancellationToken ct = default)
    {
        // The trailing slash is dropped so "abc/" and "abc" name the same folder.
        var full = Resolve(prefix.TrimEnd('/'));
        if (!Directory.Exists(full)) return 0;

        // The file list is taken before the folder is removed, because the keys to queue can no
        // longer be read from disk afterwards.
        var files = Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories).ToList();
        Directory.Delete(full, recursive: true);

        foreach (var file in files)
            await QueueAsync(KeyOf(file), op: "delete", contentType: null, ct);

        return files.Count;
    }

    public IEnumerable<string> KeysFor(Guid businessId)
    {
        // A business's files sit in a folder directly inside the media
        // root, named by its id in either format.
        var hex = businessId.ToString("N");
        var roots = new[]
        {
            Path.Combine(_root, hex),
            Path.Combine(_root, businessId.ToString()),
        };

        // The files are enumerated lazily, only as the caller iterates, so files added or removed
        // in the meantime may or may not appear.
        foreach (var dir in roots.Where(Directory.Exists).Distinct())
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                // .part files are uploads still being written, never
                // part of the image set.
                if (!file.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                    yield return KeyOf(file);
    }

    /// <summary>
    /// The content type for a cached file, taken from its extension.
    ///
    /// The desktop serves off the local disk and must work the type
    /// out itself. Getting that wrong is not cosmetic — most browsers
    /// refuse to render an image whose type they do not recognise.
    /// </summary>
    public static string ContentTypeOf(string key) =>
        Path.GetExtension(key).ToLowerInvariant() switch
        {
            ".webp" => "image/webp",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream",
        };

    /// <summary>
    /// Keys are always relative to the root with '/' separators, whatever the OS: root\abc\logo.png
    /// becomes "abc/logo.png".
    /// </summary>
    private string KeyOf(string fullPath) =>
        Path.GetRelativePath(_root, fullPath).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>
    /// Record that this file changed locally, so the change is carried
    /// to the cloud instead of leaving the two copies apart.
    ///
    /// Best-effort, and deliberately not allowed to fail the write
    /// above it: the file is already safely on disk, which is the part
    /// the user is waiting on. A queue row that cannot be written is
    /// logged and dropped — the file still serves, it just has not
    /// travelled yet.
    ///
    /// Files for an unlinked café are not queued at all.
    /// </summary>
    private async Task QueueAsync(string key, string op, string? contentType, CancellationToken ct)
    {
        // The key names the café that owns the file.
        if (!BusinessPlatform.Application.Desktop.DesktopMediaUrls.TryParseKey(key, out var businessId)
            || !state.IsLinked(businessId))
        {
            // A key that names no café, or names an unlinked one, keeps the file locally and sends
            // nothing.
            return;
        }

        try
        {
            // Without an explicit type, the key's extension supplies it.
            await store.EnqueueMediaAsync(key, businessId, op,
                contentType ?? ContentTypeOf(key), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning(ex, "Could not queue {Key} for the cloud; it stays on this computer.", key);
        }
    }

    /// <summary>
    /// The URL a cached file is served at.
    /// </summary>
    public string PublicUrl(string key) => $"{_publicUrl}/{key.TrimStart('/')}";

    private string Resolve(string key)
    {
        // Backslash keys pass through unchanged on Windows, where they are already the separator;
        // a mixed key such as "a/b\\c.png" resolves to root\a\b\c.png.
        var full = Path.GetFullPath(Path.Combine(_root, key.Replace('/', Path.DirectorySeparatorChar)));
        // Refuse a key that escapes the root ('..').
        if (!full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && full != _root)
        {
            throw new InvalidOperationException("Invalid media key.");
        }
        return full;
    }
}
