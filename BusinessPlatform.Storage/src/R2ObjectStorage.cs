/*
 * Stores objects in an S3-compatible bucket through the AWS SDK, building R2's endpoint from the
 * account id when no service URL is set. One client is created in the constructor and shared by
 * every call until Dispose. Puts attach a Cache-Control header. Deletes go in batches of at most
 * 1000 distinct keys. Prefix deletes page through the listing and hand each page to DeleteAsync.
 * PresignPut signs a browser PUT with the same scheme as the endpoint.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Storage;

/// <summary>
/// Objects in an R2 bucket through the S3 API (any S3-compatible endpoint set in
/// <see cref="StorageOptions.ServiceUrl"/> works the same). Signs direct browser uploads.
/// </summary>
public sealed class R2ObjectStorage : IObjectStorage, IDirectUploadSigner, IDisposable
{
    /// <summary>S3 takes at most 1000 keys in one multi-object delete.</summary>
    private const int DeleteBatch = 1000;

    private readonly StorageOptions _options;
    private readonly AmazonS3Client _client;
    private readonly Protocol _protocol;

    public R2ObjectStorage(IOptions<StorageOptions> options)
    {
        _options = options.Value;
        var serviceUrl = string.IsNullOrWhiteSpace(_options.ServiceUrl)
            ? $"https://{_options.AccountId}.r2.cloudflarestorage.com"
            : _options.ServiceUrl;
        _protocol = serviceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? Protocol.HTTP : Protocol.HTTPS;
        // ForcePathStyle puts the bucket in the URL path rather than the host name; "auto" is the
        // signing region R2 expects.
        _client = new AmazonS3Client(
            new BasicAWSCredentials(_options.AccessKeyId, _options.SecretAccessKey),
            new AmazonS3Config
            {
                ServiceURL = serviceUrl,
                ForcePathStyle = true,
                AuthenticationRegion = "auto",
                // R2 rejects the checksum headers the SDK adds by default.
                RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
                ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED,
            });
    }

    public async Task PutAsync(string key, Stream content, string contentType, CancellationToken ct = default, string? cacheControl = null)
    {
        // AutoCloseStream false leaves the caller's stream open for the caller to dispose;
        // DisablePayloadSigning keeps the body out of the request signature, so it is not hashed
        // before sending.
        var request = new PutObjectRequest
        {
            BucketName = _options.BucketName,
            Key = key,
            InputStream = content,
            ContentType = contentType,
            AutoCloseStream = false,
            DisablePayloadSigning = true,
        };
        // A cacheControl passed to the call wins over the configured default.
        request.Headers.CacheControl = cacheControl ?? _options.CacheControl;
        await _client.PutObjectAsync(request, ct);
    }

    public async Task DeleteAsync(IEnumerable<string> keys, CancellationToken ct = default)
    {
        // Duplicates are dropped before batching; e.g. 2500 keys go out as 1000, 1000 and 500, and
        // an empty list sends no request.
        foreach (var batch in keys.Distinct().Chunk(DeleteBatch))
        {
            await _client.DeleteObjectsAsync(new DeleteObjectsRequest
            {
                BucketName = _options.BucketName,
                Objects = batch.Select(k => new KeyVersion { Key = k }).ToList(),
                Quiet = true,
            }, ct);
        }
    }

    public async Task<int> DeleteByPrefixAsync(string prefix, CancellationToken ct = default)
    {
        var removed = 0;
        string? token = null;
        do
        {
            var page = await _client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = _options.BucketName,
                Prefix = prefix,
                ContinuationToken = token,
            }, ct);
            var keys = page.S3Objects?.Select(o => o.Key).ToList() ?? [];
            await DeleteAsync(keys, ct);
            // Counts the keys listed and passed to DeleteAsync, not deletions confirmed by the
            // response.
            removed += keys.Count;
            // Another page is fetched only when the listing says it is truncated; a null
            // IsTruncated ends the loop.
            token = page.IsTruncated == true ? page.NextContinuationToken : null;
        }
        while (token is not null);
        return removed;
    }

    /// <summary>
    /// There is no fallback here: without a PublicUrl in the options the result is null.
    /// </summary>
    public string? PublicUrl(string key) => _options.UrlOf(key);

    /// <summary>
    /// Expires is an absolute UTC time, now plus validFor. ContentType is part of what is signed,
    /// so the upload must send the same Content-Type.
    /// </summary>
    public string? PresignPut(string key, string contentType, TimeSpan validFor) =>
        _client.GetPreSignedURL(new GetPreSignedUrlRequest
        {
            BucketName = _options.BucketName,
            Key = key,
            Verb = HttpVerb.PUT,
            ContentType = contentType,
            Expires = DateTime.UtcNow.Add(validFor),
            Protocol = _protocol,
        });

    public void Dispose() => _client.Dispose();
}
