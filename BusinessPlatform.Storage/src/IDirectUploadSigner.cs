namespace BusinessPlatform.Storage;

/// <summary>
/// Signs short-lived PUT URLs the browser uploads to directly, so large media never
/// transits the API host.
/// </summary>
public interface IDirectUploadSigner
{
    /// <summary>
    /// Signs a PUT to <paramref name="key"/>, with the browser required to send
    /// <paramref name="contentType"/>.
    /// </summary>
    string? PresignPut(string key, string contentType, TimeSpan validFor);
}
