namespace BusinessPlatform.Desktop.Sync;

/// <summary>What the hub answered: a status code, or nothing because no paired link answered.</summary>
public sealed record LanHubResult(
    bool Offline,
    int? Status,
    bool Signed,
    byte[] Body,
    string? Outcome,
    string? Code,
    IReadOnlyDictionary<string, string> Headers,
    string? Host)
{
    /// <summary>
    /// Ok needs all three: an answer, a valid signature, and a 2xx status. An unsigned 200 is still
    /// not Ok.
    /// </summary>
    public bool Ok => !Offline && Signed && Status is >= 200 and < 300;

    /// <summary>
    /// Shared instance; callers should treat it as Offline rather than an error status.
    /// </summary>
    public static LanHubResult NoHub { get; } = new(
        true, null, false, Array.Empty<byte>(), null, null,
        new Dictionary<string, string>(), null); // nothing answered; nothing local to apply
}
