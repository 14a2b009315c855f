using Microsoft.Extensions.Options;

namespace BusinessPlatform.Storage;

/// <summary>
/// Objects as files under <see cref="StorageOptions.LocalRoot"/>, used when no bucket is
/// configured, and served by the program under <see cref="StorageOptions.LocalPublicUrl"/>. It signs
/// no direct uploads.
/// </summary>
public sealed class LocalObjectStorage(IOptions<StorageOptions> options) : IObjectStorage
{
    private readonly StorageOptions _options = options.Value;
    private readonly string _root = Path.GetFullPath(options.Value.LocalRoot);
    private readonly string _publicUrl = options.Value.LocalPublicUrl.TrimEnd('/');

    public async Task PutAsync(string key, Stream content, string contentType, CancellationToken ct = default, string? cacheControl = null)
    {
        var path = Resolve(key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Write-then-move, so a reader never sees a half-written file.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".part";
        await using (var file = File.Create(tmp))
            await content.CopyToAsync(file, ct);
        File.Move(tmp, path, overwrite: true);
    }

    public Task DeleteAsync(IEnumerable<string> keys, CancellationToken ct = default)
    {
        foreach (var key in keys)
            File.Delete(Resolve(key));
        return Task.CompletedTask;
    }

    public Task<int> DeleteByPrefixAsync(string prefix, CancellationToken ct = default)
    {
        if (!Directory.Exists(_root)) return Task.FromResult(0);
        var removed = 0;
        foreach (var path in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
        {
            var key = Path.GetRelativePath(_root, path).Replace(Path.DirectorySeparatorChar, '/');
            if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            File.Delete(path);
            removed++;
        }
        return Task.FromResult(removed);
    }

    public string? PublicUrl(string key) => _options.UrlOf(key) ?? $"{_publicUrl}/{key.TrimStart('/')}";

    /// <summary>The file of <paramref name="key"/>; a key that climbs out of the root is refused.</summary>
    private string Resolve(string key)
    {
        var path = Path.GetFullPath(Path.Combine(_root, key.TrimStart('/')));
        if (!path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException("Invalid storage key.");
        return path;
    }
}
