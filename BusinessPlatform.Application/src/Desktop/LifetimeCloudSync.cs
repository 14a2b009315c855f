namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// What a lifetime desktop account sees under "Cloud service": its computer and phone allowance
/// and use, and an optional paid cloud-sync extension.
/// </summary>
public sealed record LifetimeCloudSyncDto(
    Guid LicenseId,
    string PlanCode,
    string PlanName,
    int Computers,
    int Phones,
    int ActiveComputers,
    int ActivePhones,
    bool CloudSyncActive,
    DateTimeOffset? CloudSyncUntilUtc,
    string CurrencyCode,
    IReadOnlyList<LifetimeCloudSyncTermDto> Terms,
    LifetimeCloudSyncPendingDto? Pending);

/// <summary>
/// One priced option for extending cloud sync: the number of months bought and its price, in the
/// currency code given on the enclosing account record.
/// </summary>
public sealed record LifetimeCloudSyncTermDto(int Months, decimal Price);

/// <summary>
/// A cloud-sync payment submitted and still awaiting review, shown so the account can see what it
/// has already paid for.
/// </summary>
public sealed record LifetimeCloudSyncPendingDto(
    Guid Id, decimal Amount, int Months, string Reference, DateTimeOffset SubmittedAtUtc);

/// <summary>
/// Months picks one of the priced terms.
/// </summary>
public sealed record CloudSyncOrderInput(
    int Months, string MethodId, string SenderNumber, string TrxId, string? Note = null);
