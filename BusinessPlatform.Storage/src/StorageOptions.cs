namespace BusinessPlatform.Storage;

/// <summary>
/// The "Storage" section. With an account, bucket and access key the objects go to R2 (or any
/// S3-compatible endpoint set in <see cref="ServiceUrl"/>); without them to the local folder
/// <see cref="LocalRoot"/>.
/// </summary>
public sealed class StorageOptions
{
    public string? AccountId { get; set; }
    public string? BucketName { get; set; }
    public string? AccessKeyId { get; set; }
    public string? SecretAccessKey { get; set; }

    /// <summary>S3 endpoint; empty means R2's <c>https://{AccountId}.r2.cloudflarestorage.com</c>.</summary>
    public string? ServiceUrl { get; set; }

    /// <summary>Base URL objects are loaded from (a key is appended); empty means no public URL.</summary>
    public string? PublicUrl { get; set; }

    /// <summary>Folder the objects are written to when no bucket is configured.</summary>
    public string LocalRoot { get; set; } = "storage";

    /// <summary>The path this program serves <see cref="LocalRoot"/> under; local objects' URLs while <see cref="PublicUrl"/> is empty.</summary>
    public string LocalPublicUrl { get; set; } = "/media";

    /// <summary>Cache-Control stored with each object unless a put names its own.</summary>
    public string CacheControl { get; set; } = "public, max-age=31536000, immutable";

    public bool IsConfigured => !string.IsNullOrWhiteSpace(AccountId)
                                && !string.IsNullOrWhiteSpace(BucketName)
                                && !string.IsNullOrWhiteSpace(AccessKeyId);

    /// <summary><see cref="PublicUrl"/> joined to <paramref name="key"/>, or null without a base.</summary>
    internal string? UrlOf(string key) =>
        string.IsNullOrWhiteSpace(PublicUrl) ? null : $"{PublicUrl.TrimEnd('/')}/{key.TrimStart('/')}";
}
