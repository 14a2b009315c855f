/*
 * Implements ISmsSender without any gateway: each send logs a warning with the masked recipient
 * and the body, then returns a failed result, and the balance is null.
 */
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Sms;

public sealed class NullSmsSender(ILogger<NullSmsSender> log) : ISmsSender
{
    private const string NotConfigured = "SMS is not available: the gateway has not been configured.";

    public bool   IsConfigured => false;
    public string ProviderName => "None (not configured)";
    public string? SenderId    => null;

    public Task<SmsSendResult> SendAsync(SmsMessage message, CancellationToken ct = default)
    {
        log.LogWarning("SMS NOT sent (gateway not configured). To={To} Body={Body}", Msisdn.Mask(message.To), message.Body);
        return Task.FromResult(SmsSendResult.Fail(NotConfigured, null, true));
    }

    public Task<IReadOnlyList<SmsSendResult>> SendBatchAsync(
        IReadOnlyList<SmsMessage> messages, CancellationToken ct = default)
    {
        foreach (var m in messages)
            log.LogWarning("SMS NOT sent (gateway not configured). To={To} Body={Body}", Msisdn.Mask(m.To), m.Body);
        // Returns one failure per input message, matching the input count, with all entries
        // sharing a single result instance; an empty batch yields an empty array.
        return Task.FromResult<IReadOnlyList<SmsSendResult>>(
            Enumerable.Repeat(SmsSendResult.Fail(NotConfigured, null, true), messages.Count).ToArray());
    }

    /// <summary>
    /// With no gateway there is no balance to report, so the result is null.
    /// </summary>
    public Task<decimal?> GetProviderBalanceAsync(CancellationToken ct = default)
        => Task.FromResult<decimal?>(null);
}
