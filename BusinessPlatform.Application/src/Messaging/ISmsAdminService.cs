namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Platform-admin view of the SMS gateway's configuration — host URL,
/// credentials, most recent delivery — the egg's csadmin/sms/config screen.
/// </summary>
public interface ISmsAdminService
{
    /// <summary>
    /// Read-only current gateway status; nothing is written.
    /// </summary>
    Task<SmsGatewayStatusDto> GetStatusAsync(CancellationToken ct);

    /// <summary>
    /// Validate and persist new gateway settings. Returns the resulting status
    /// rather than a bare success so the page re-renders from one call.
    /// </summary>
    Task<SmsGatewayStatusDto> UpdateSettingsAsync(SmsSettingsInput input, CancellationToken ct);

    /// <summary>The egg's manual test-send page: a single recipient, real
    /// credential load, real request, real response.</summary>
    Task<SmsTestSendResultDto> SendTestAsync(SmsTestSendInput input, CancellationToken ct);

    /// <summary>
    /// Cross-tenant phone lookup for the test-SMS page's autocomplete — the
    /// egg's <c>[/csadmin]sms/test/search</c> endpoint. Never sends anything,
    /// just resolves <paramref name="query"/> to matching accounts.
    /// </summary>
    Task<IReadOnlyList<SmsAccountMatchDto>> SearchAccountsAsync(string query, CancellationToken ct);

    /// <summary>
    /// Recent delivery history, status mix and pending counts — the overview
    /// an operator reads before suspecting the credentials.
    /// </summary>
    Task<SmsAdminSummaryDto> GetSummaryAsync(CancellationToken ct);
}
