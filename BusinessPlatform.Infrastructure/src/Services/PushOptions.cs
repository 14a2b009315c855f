namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Configuration for Web Push delivery.</summary>
public sealed class PushOptions
{
    /// <summary>
    /// Name of the configuration section these options bind from; renaming it breaks binding of all
    /// three keys.
    /// </summary>
    public const string SectionName = "Push";

    /// <summary>The VAPID public key - the half of the pair the browser also holds.</summary>
    public string? PublicKey { get; set; }

    /// <summary>The VAPID private key.</summary>
    public string? PrivateKey { get; set; }

    /// <summary>A mailto: or https: URI identifying the sender, required by the protocol.</summary>
    public string? Subject { get; set; }
}
