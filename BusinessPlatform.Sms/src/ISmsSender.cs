/*
 * Contract for an SMS gateway: single and batch sends returning per-message results, a provider
 * balance query, and configuration and sender details.
 */
namespace BusinessPlatform.Sms;

public interface ISmsSender
{
    bool IsConfigured { get; }
    string ProviderName { get; }
    string? SenderId { get; }

    Task<SmsSendResult> SendAsync(SmsMessage message, CancellationToken ct = default);

    Task<IReadOnlyList<SmsSendResult>> SendBatchAsync(
        IReadOnlyList<SmsMessage> messages, CancellationToken ct = default);

    Task<decimal?> GetProviderBalanceAsync(CancellationToken ct = default);
}
