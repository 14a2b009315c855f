using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Desktop.Licensing;
using BusinessPlatform.Infrastructure.Services;

namespace BusinessPlatform.Desktop.Cloud;

/// <summary>
/// SMS credits on the desktop; purpose — the desktop never holds the SMS balance.
///
/// Every credit read is a round trip to the cloud (<see cref="CloudClient"/>
/// with the account's <see cref="DesktopCloudSession"/> token). Reads degrade to
/// "nothing here" rather than a spinner that never ends; grants and adjustments are
/// left to the cloud.
/// </summary>
public sealed class DesktopCloudSmsCredits : ISmsCreditService
{
    private readonly DesktopCloudSession _session;
    private readonly CloudClient _cloud;
    private readonly DesktopLicenseManager _licenses;

    public DesktopCloudSmsCredits(
        DesktopCloudSession session, CloudClient cloud, DesktopLicenseManager licenses)
    {
        _session = session;
        _cloud = cloud;
        _licenses = licenses;
    }

    /// <summary>
    /// Built fresh on every read, because it is an expression-bodied property, so no caller shares
    /// or changes one instance. Used whenever the cloud gives no balance.
    /// </summary>
    private static SmsBalanceDto ZeroBalance => new SmsBalanceDto(
        0, 0, 0, 0, 0L, null, 0m, "BDT", 0, false, null, 30, false,
        "1000:60,5000:90,10000:180,25000:365");

    public async Task<SmsBalanceDto> GetBalanceAsync(Guid userId, CancellationToken ct)
    {
        // The message is dropped, so any failed or empty call reads as the zero balance rather
        // than an error.
        var (r, _) = await CloudSmsAccess.CallAsync(_session, t => _cloud.SmsBalanceAsync(t, ct), ct);
        // A missing licence claim gives a null kind, which leaves the balance unchanged.
        return SpendableHere(r?.Value ?? ZeroBalance, _licenses.Current.Claims?.Kind);
    }

    /// <summary>
    /// What can be *spent here* — the single rule the whole desktop shares.
    ///
    /// An installed licence can't run a billing month, so its included grant/usage
    /// never show up or get spent here: the balance is the top-ups bought online.
    /// </summary>
    public static SmsBalanceDto SpendableHere(SmsBalanceDto b, string? licenceKind) =>
        licenceKind == "key"
            ? b with
            {
                IncludedGrant = 0,
                IncludedRemaining = 0,
                PeriodEndUtc = null,
                Balance = b.PurchasedRemaining,
            }
            : b;

    public async Task<IReadOnlyList<SmsCreditEntryDto>> ListEntriesAsync(
        Guid ownerUserId, int take, CancellationToken ct)
    {
        var (r, _) = await CloudSmsAccess.CallAsync(_session, t => _cloud.SmsStatementAsync(t, take, ct), ct);
        // A failed or offline call gives an empty statement rather than an error.
        return r?.Value ?? new List<SmsCreditEntryDto>();
    }

    /// <summary>
    /// Each call makes a full balance round trip. With no cloud answer, the rate is 0 from the zero
    /// balance.
    /// </summary>
    public async Task<decimal> GetRateAsync(Guid ownerUserId, CancellationToken ct) =>
        (await GetBalanceAsync(ownerUserId, ct)).RatePerSms;

    // Debits always succeed locally — refusing over a dropped connection would block
    // sends; the balance itself is kept on the cloud.
    public Task<bool> TryDebitAsync(Guid ownerUserId, int credits, CancellationToken ct)
        => Task.FromResult(true);

    /// <summary>
    /// The debits reserve nothing locally, so refunds have nothing to undo.
    /// </summary>
    public Task RefundAsync(Guid ownerUserId, int credits, CancellationToken ct) => Task.CompletedTask;
    public Task<bool> TryDebitPurchasedAsync(Guid ownerUserId, int credits, CancellationToken ct)
        => Task.FromResult(true);
    public Task RefundPurchasedAsync(Guid ownerUserId, int credits, CancellationToken ct) => Task.CompletedTask;

    // The desktop never grants credits — they're granted on the cloud (plan cycle,
    // confirmed top-up, admin adjust).
    public Task GrantPlanCreditsAsync(
        Guid ownerUserId, int credits, DateTimeOffset periodStartUtc,
        DateTimeOffset periodEndUtc, Guid? referenceId, CancellationToken ct)
        => Task.CompletedTask;
    public Task AddPurchasedAsync(
        Guid ownerUserId, int credits, Guid? referenceId, string? note, CancellationToken ct)
        => Task.CompletedTask;
    /// <summary>
    /// Nothing expires on the desktop, so the count is always 0.
    /// </summary>
    public Task<int> ExpireLapsedCreditsAsync(CancellationToken ct) => Task.FromResult(0);

    // Manual ±adjust lives on the platform cloud — the desktop is a viewer for it.
    public Task<Result<SmsCreditEntryDto>> AdjustAsync(
        Guid ownerUserId, int credits, string? note, CancellationToken ct)
        => Task.FromResult(Result.Failure<SmsCreditEntryDto>(
            Error.Validation("Credits are adjusted in the Cytanex platform console.")));
}

/// <summary>
/// SMS top-up purchases on the desktop, with the order placed and confirmed on the cloud.
/// </summary>
public sealed class DesktopCloudSmsTopUps : ISmsTopUpService
{
    private readonly DesktopCloudSession _session;
    private readonly CloudClient _cloud;

    public DesktopCloudSmsTopUps(DesktopCloudSession session, CloudClient cloud)
    {
        _session = session;
        _cloud = cloud;
    }

    public async Task<SmsTopUpQuoteDto> QuoteAsync(Guid userId, int credits, CancellationToken ct)
    {
        var (r, _) = await CloudSmsAccess.CallAsync(_session, t => _cloud.SmsQuoteAsync(t, credits, ct), ct);
        // With no cloud answer, the quote echoes the requested credits with zero amounts.
        return r?.Value
            ?? new SmsTopUpQuoteDto(credits, 0m, 0m, "BDT", 100);
    }

    public async Task<Result<SmsTopUpOrderDto>> SubmitAsync(
        Guid userId, SubmitSmsTopUp input, CancellationToken ct)
    {
        // Unlike the reads, the message is kept here so the cloud's reason for a refusal reaches
        // the user.
        var (r, msg) = await CloudSmsAccess.CallAsync(
            _session, t => _cloud.SmsBuyAsync(t, input, ct), ct);
        // Success only when the cloud returned an order. The fallback text covers a failure that
        // carries no message.
        return r?.Value is { } order
            ? Result.Success(order)
            : Result.Failure<SmsTopUpOrderDto>(
                Error.Validation(msg ?? "SMS needs an internet connection. Connect and try again."));
    }

    public async Task<IReadOnlyList<SmsTopUpOrderDto>> ListMineAsync(Guid userId, CancellationToken ct)
    {
        var (r, _) = await CloudSmsAccess.CallAsync(_session, t => _cloud.SmsTopUpsAsync(t, ct), ct);
        return r?.Value ?? new List<SmsTopUpOrderDto>();
    }

    // Review/approve/reject happen on the platform console, not on the desktop.
    public Task<PagedResult<SmsTopUpOrderDto>> ListForReviewAsync(
        Domain.Enums.PaymentVerificationStatus? status, PageRequest page, CancellationToken ct)
        => throw new NotSupportedException("SMS top-ups are reviewed in the Cytanex platform console.");

    /// <summary>
    /// These throw rather than return a failed Result, so desktop callers must never reach them.
    /// </summary>
    public Task<Result<SmsTopUpOrderDto>> VerifyAsync(
        Guid id, Guid reviewerUserId, CancellationToken ct)
        => throw new NotSupportedException("SMS top-ups are reviewed in the Cytanex platform console.");

    public Task<Result<SmsTopUpOrderDto>> RejectAsync(
        Guid id, Guid reviewerUserId, string reason, CancellationToken ct)
        => throw new NotSupportedException("SMS top-ups are reviewed in the Cytanex platform console.");

    public Task<Result<SmsTopUpOrderDto>> ActivateManualAsync(
        ActivateSmsTopUp input, Guid operatorUserId, CancellationToken ct)
        => throw new NotSupportedException("SMS top-ups are activated in the Cytanex platform console.");
}
