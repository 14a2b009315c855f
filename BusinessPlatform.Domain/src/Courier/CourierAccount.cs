/*
 * Stores one tenant's connection to a courier provider, with an enabled flag, a default flag,
 * stored credentials, a webhook token and a cached balance.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Courier;

public class CourierAccount : TenantEntity
{
    public CourierProvider Provider { get; set; }
    /// <summary>
    /// A new account is enabled unless the creator turns it off.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public bool IsDefault { get; set; }

    public string CredentialsCipher { get; set; } = default!;
    public string? WebhookToken { get; set; }

    /// <summary>
    /// Balance and BalanceAtUtc are separate nullable fields, so either can be set without the
    /// other.
    /// </summary>
    public decimal? Balance { get; set; }
    public DateTimeOffset? BalanceAtUtc { get; set; }

    public Guid? CollectionAccountId { get; set; }
}
