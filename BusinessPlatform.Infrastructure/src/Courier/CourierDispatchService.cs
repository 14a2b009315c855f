/*
 * Keeps one courier account per provider with its keys stored encrypted, tests those keys against
 * the provider, books parcels and pulls each parcel's status back into the database. Every
 * operation that needs keys decrypts them through CourierSecrets and builds a short-lived provider
 * client (SteadfastClient, PathaoClient or RedxClient) over a named HttpClient. Status text from a
 * provider is mapped by LiveOutcome, folded into the parcel row by Apply, saved, and only then
 * passed on through PropagateToSaleAsync. All reads and writes share the one injected
 * AppDbContext, so each step's SaveChangesAsync also saves anything else the context is tracking.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Courier;

/// <summary>
/// The courier surface of the sales module: keep each shop's delivery keys (encrypted),
/// send an order's parcel to a courier and follow its status back.
/// Saving keys and sending parcels are Pro actions.
/// </summary>
public sealed partial class CourierDispatchService : ICourierDispatchService
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Unprotect returning null is handled as "keys can no longer be read": ToDto reports the
    /// account as not configured, SaveAccountAsync starts from empty keys, and the test, sync and
    /// RedX area calls stop with a message.
    /// </summary>
    private readonly CourierSecrets _secrets;
    private readonly IHttpClientFactory _httpFactory;
    private readonly Domain.Common.ICurrentUser _user;
    private readonly IEntitlementService _entitlements;
    private readonly Application.Abstractions.ICacheService _cache;
    private readonly ILogger<CourierDispatchService> _log;
    private readonly IServiceScopeFactory _scopes;
    // The other pieces of this class read these under their short names.
    private AppDbContext db => _db;
    private IServiceScopeFactory scopes => _scopes;
    private ILogger<CourierDispatchService> logger => _log;

    public CourierDispatchService(AppDbContext db, CourierSecrets secrets,
        IHttpClientFactory httpFactory, Domain.Common.ICurrentUser user,
        IEntitlementService entitlements, Application.Abstractions.ICacheService cache,
        ILogger<CourierDispatchService> log, IServiceScopeFactory scopes)
    {
        _db = db;
        _secrets = secrets;
        _httpFactory = httpFactory;
        _user = user;
        _entitlements = entitlements;
        _cache = cache;
        _log = log;
        _scopes = scopes;
    }

    /// <summary>
    /// Each read asks the factory for a new client configured under CourierHttp.ClientName, and
    /// each provider client below is given its own.
    /// </summary>
    private HttpClient Http => _httpFactory.CreateClient(CourierHttp.ClientName);

    /// <summary>
    /// Returns null when the current user has the "courier_api" feature and a Forbidden error
    /// otherwise, so callers can write `if (await GateAsync(ct) is { } denied) return denied;`.
    /// </summary>
    private async Task<Error?> GateAsync(CancellationToken ct)
    {
        if (!await _entitlements.HasFeatureAsync(_user.UserId, "courier_api", ct))
        {
            return Error.Forbidden("Sending parcels to couriers is part of the Pro plan.");
        }
        return null;
    }

    /// <summary>
    /// The provider name is lower-cased, so a Pathao account gives "/api/couriers/webhooks/pathao/"
    /// followed by the account id.
    /// </summary>
    private static string WebhookPath(CourierAccount a)
        => $"/api/couriers/webhooks/{a.Provider.ToString().ToLowerInvariant()}/{a.Id}";

    /// <summary>
    /// Secret keys and passwords never reach the DTO: they are reduced to the configured flag,
    /// which needs ApiKey and SecretKey for Steadfast, all four login fields for Pathao and only
    /// AccessToken for RedX. Unreadable keys make every field null, so configured and Sandbox are
    /// both false.
    /// </summary>
    private CourierAccountDto ToDto(CourierAccount a)
    {
        var c = _secrets.Unprotect(a.CredentialsCipher);
        var configured = a.Provider switch
        {
            CourierProvider.Steadfast =>
                !string.IsNullOrEmpty(c?.ApiKey) && !string.IsNullOrEmpty(c?.SecretKey),
            CourierProvider.Pathao =>
                !string.IsNullOrEmpty(c?.ClientId) && !string.IsNullOrEmpty(c?.ClientSecret)
                    && !string.IsNullOrEmpty(c?.Username) && !string.IsNullOrEmpty(c?.Password),
            CourierProvider.RedX => !string.IsNullOrEmpty(c?.AccessToken),
            _ => false,
        };
        return new CourierAccountDto(a.Id, a.Provider, a.IsEnabled, a.IsDefault, configured,
            c?.Sandbox ?? false, c?.PathaoStoreId, c?.RedxPickupStoreId, WebhookPath(a),
            a.WebhookToken, a.Balance, a.BalanceAtUtc, c?.RedxPortalPhone);
    }

    /// <summary>
    /// Rows are decrypted one by one in memory after the query, ordered by the provider's enum
    /// value.
    /// </summary>
    public async Task<IReadOnlyList<CourierAccountDto>> ListAccountsAsync(CancellationToken ct)
        => (await _db.CourierAccounts.AsNoTracking().OrderBy(a => a.Provider).ToListAsync(ct))
            .Select(ToDto).ToList();

    /// <summary>
    /// Accounts are found by provider, not by id, so saving a provider that already exists updates
    /// that row instead of adding a second one.
    /// </summary>
    public async Task<Result<CourierAccountDto>> SaveAccountAsync(SaveCourierAccount input, CancellationToken ct)
    {
        if (await GateAsync(ct) is { } denied)
        {
            return denied;
        }
        if (input.Provider is not (CourierProvider.Steadfast or CourierProvider.Pathao or CourierProvider.RedX))
        {
            return Error.Validation("Cytanex can send parcels to Steadfast, Pathao and RedX.");
        }

        var account = await _db.CourierAccounts
            .FirstOrDefaultAsync(a => a.Provider == input.Provider, ct);
        // A new account, or one whose stored keys can't be read, is merged against all-null keys
        // with Sandbox off.
        var previous = account is null
            ? new CourierCredentials(false, null, null, null, null, null, null, null, null, null, null, null)
            : _secrets.Unprotect(account.CredentialsCipher)
              ?? new CourierCredentials(false, null, null, null, null, null, null, null, null, null, null, null);

        // Sandbox is always taken from the input. PathaoStoreId keeps its old value only when the
        // input is null, and every other key is merged with its previous value through Keep.
        var credentials = new CourierCredentials(
            Sandbox: input.Sandbox,
            ApiKey: Keep(input.ApiKey, previous.ApiKey),
            SecretKey: Keep(input.SecretKey, previous.SecretKey),
            ClientId: Keep(input.ClientId, previous.ClientId),
            ClientSecret: Keep(input.ClientSecret, previous.ClientSecret),
            Username: Keep(input.Username, previous.Username),
            Password: Keep(input.Password, previous.Password),
            PathaoStoreId: input.PathaoStoreId ?? previous.PathaoStoreId,
            AccessToken: Keep(input.AccessToken, previous.AccessToken),
            RedxPickupStoreId: Keep(input.RedxPickupStoreId, previous.RedxPickupStoreId),
            RedxPortalPhone: Keep(input.RedxPortalPhone, previous.RedxPortalPhone),
            RedxPortalPassword: Keep(input.RedxPortalPassword, previous.RedxPortalPassword));

        if (account is null)
        {
            // The webhook token is made once, when the account is created, and later saves keep
            // it. The empty cipher is replaced two lines below.
            account = new CourierAccount { Provider = input.Provider, WebhookToken = CourierSecrets.NewToken(), CredentialsCipher = "" };
            _db.CourierAccounts.Add(account);
        }
        account.CredentialsCipher = _secrets.Protect(credentials);
        account.IsEnabled = input.IsEnabled;
        // A disabled account can't be the default: IsDefault true with IsEnabled false is stored
        // as false.
        account.IsDefault = input.IsDefault && input.IsEnabled;

        // One default at a time, so a parcel always has an unambiguous courier.
        if (account.IsDefault)
        {
            // ExecuteUpdateAsync writes straight to the database before SaveChangesAsync,
            // bypassing the change tracker, and clears the flag on every other provider's row.
            await _db.CourierAccounts
                .Where(a => a.Provider != input.Provider && a.IsDefault)
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.IsDefault, false), ct);
        }
        await _db.SaveChangesAsync(ct);
        return Result.Success(ToDto(account));
    }

    /// <summary>
    /// After a delete, parcels booked through this account can no longer be synced: SyncAsync finds
    /// no account and returns its validation error.
    /// </summary>
    public async Task<Result> DeleteAccountAsync(Guid id, CancellationToken ct)
    {
        var account = await _db.CourierAccounts.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (account is null)
        {
            return Result.Failure(Error.NotFound("Courier account not found."));
        }
        _db.CourierAccounts.Remove(account);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Provider failures come back as a successful result with a false flag and the provider's
    /// message, so the caller can show them. Only a missing account or an unsupported provider
    /// produce an Error.
    /// </summary>
    public async Task<Result<CourierTestResult>> TestAccountAsync(Guid id, CancellationToken ct)
    {
        var account = await _db.CourierAccounts.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (account is null)
        {
            return Error.NotFound("Courier account not found.");
        }
        var c = _secrets.Unprotect(account.CredentialsCipher);
        if (c is null)
        {
            return Result.Success(new CourierTestResult(false, "The saved keys can't be read any more — please enter them again.", null));
        }
        try
        {
            switch (account.Provider)
            {
                case CourierProvider.Steadfast:
                {
                    // Only Steadfast returns a balance, which is stored with the time of the check
                    // and saved right away.
                    var balance = await new SteadfastClient(Http, c).BalanceAsync(ct);
                    account.Balance = balance;
                    account.BalanceAtUtc = DateTimeOffset.UtcNow;
                    await _db.SaveChangesAsync(ct);
                    return Result.Success(new CourierTestResult(true, "Connected to Steadfast.", balance));
                }
                case CourierProvider.Pathao:
                {
                    var message = await new PathaoClient(Http, account.Id, c).TestAsync(ct);
                    return Result.Success(new CourierTestResult(true, message, null));
                }
                case CourierProvider.RedX:
                {
                    var message = await new RedxClient(Http, c).TestAsync(ct);
                    return Result.Success(new CourierTestResult(true, message, null));
                }
                default:
                    return Error.Validation("Unsupported courier.");
            }
        }
        catch (CourierApiException e)
        {
            return Result.Success(new CourierTestResult(false, e.Message, null));
        }
    }

    /// <summary>
    /// Books the parcel inside one transaction, under a lock on the sale.
    /// </summary>
    public Task<Result<ShipmentDto>> DispatchAsync(DispatchParcelInput input, CancellationToken ct)
        => _db.InTransactionAsync(async token =>
        {
            // Two windows open on the same invoice, both hitting "Send" — without this
            // lock the courier would receive, and charge for, two parcels.
            await _db.LockDocumentAsync("courier-dispatch", input.SalesInvoiceId, token);
            // DispatchCoreAsync gets the transaction's token and runs only once the lock on this
            // invoice is held, inside the same InTransactionAsync callback.
            return await DispatchCoreAsync(input, token);
        }, ct);

    /// <summary>
    /// Parcels are linked to a sale through MatchedInvoiceId and listed newest OrderedAt first,
    /// each with its tracking link.
    /// </summary>
    public async Task<IReadOnlyList<ShipmentDto>> ShipmentsForInvoiceAsync(Guid salesInvoiceId, CancellationToken ct)
        => (await _db.CourierConsignments.AsNoTracking()
            .Where(c => c.MatchedInvoiceId == salesInvoiceId)
            .OrderByDescending(c => c.OrderedAt)
            .ToListAsync(ct))
            .Select(ToShipment).ToList();

    /// <summary>
    /// Pulls the courier's current status for one parcel and folds it back in.
    /// </summary>
    public async Task<Result<ShipmentDto>> SyncAsync(Guid shipmentId, CancellationToken ct)
    {
        // The row is tracked so that the changes Apply makes are written by the SaveChangesAsync
        // below.
        var row = await _db.CourierConsignments.FirstOrDefaultAsync(c => c.Id == shipmentId, ct);
        if (row is null)
        {
            return Error.NotFound("Parcel not found.");
        }
        // A parcel with no CourierAccountId, whose account was deleted, or whose keys can't be
        // read gets the same validation error.
        var account = row.CourierAccountId is { } aid
            ? await _db.CourierAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == aid, ct)
            : null;
        var credentials = account is null ? null : _secrets.Unprotect(account.CredentialsCipher);
        if (account is null || credentials is null)
        {
            return Error.Validation("This parcel wasn't booked from Cytanex, or the courier account was removed — its status comes from imports.");
        }

        try
        {
            // An unsupported provider yields a null status, which Apply reduces to a new
            // LastSyncedAtUtc.
            var status = row.Courier switch
            {
                CourierProvider.Steadfast => await new SteadfastClient(Http, credentials).StatusByIdAsync(row.ConsignmentNo, ct),
                CourierProvider.Pathao => await new PathaoClient(Http, account.Id, credentials).StatusAsync(row.ConsignmentNo, ct),
                CourierProvider.RedX => await new RedxClient(Http, credentials).StatusAsync(row.ConsignmentNo, ct),
                _ => null,
            };
            Apply(row, status);
            await _db.SaveChangesAsync(ct);
            // Runs after the save, so the parcel's new outcome is stored before the sale is
            // updated from it.
            await PropagateToSaleAsync(row, ct);
            return Result.Success(ToShipment(row));
        }
        catch (CourierApiException e)
        {
            // Unlike TestAccountAsync, a provider failure here is an Error. If fetching the status
            // fails, Apply never runs, so the row is left unchanged.
            return Error.Validation(e.Message);
        }
    }

    /// <summary>
    /// Folds a live status into the parcel row: the raw text is always kept, but a
    /// lower-ranked or unknown status never overwrites the stored outcome. Delivery is
    /// stamped once.
    /// </summary>
    private static void Apply(CourierConsignment row, string? status)
    {
        // Set even when the status is blank, so the stored time shows when the courier was last
        // asked, not when something changed.
        row.LastSyncedAtUtc = DateTimeOffset.UtcNow;
        if (string.IsNullOrWhiteSpace(status))
        {
            return;
        }
        var next = LiveOutcome(status);
        var rank = CourierImportService.OutcomeRank(next);
        // The comparison is strict: a new rank of 2 against a stored 3 updates only RawStatus,
        // while 3 against 3 replaces Outcome.
        if (next == CourierOutcome.Unknown || rank < row.OutcomeRank)
        {
            // The raw text is stored through Trim with a limit of 120.
            row.RawStatus = Trim(status, 120);
            return;
        }
        row.RawStatus = Trim(status, 120);
        row.Outcome = next;
        row.OutcomeRank = rank;
        if (next == CourierOutcome.Delivered)
        {
            // ??= keeps the first delivery time when later syncs report Delivered again.
            row.DeliveredAt ??= DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Maps a courier's own wording to our outcome; anything not matched here falls
    /// back to the importer's classification.
    /// </summary>
    internal static CourierOutcome LiveOutcome(string status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return CourierOutcome.Unknown;
        }
        // Normalising first lets one check cover each spelling: "Pickup_Cancelled" becomes "pickup
        // cancelled", which contains "pickup cancel".
        var s = status.ToLowerInvariant().Replace('_', ' ').Replace('-', ' ');
        // This check must come before the plain "pickup" check, or a cancelled pickup would be
        // reported as Shipped.
        if (s.Contains("pickup cancel", StringComparison.Ordinal))
        {
            return CourierOutcome.Cancelled;
        }
        if (s.Contains("pickup", StringComparison.Ordinal))
        {
            return CourierOutcome.Shipped;
        }
        // These are substring matches, so any status containing "fail", such as a failed delivery
        // attempt, or containing "returning" counts as still in transit.
        if (new[] { "fail", "in progress", "ready for", "assigned for", "returning", "area change", "hub" }
            .Any(w => s.Contains(w, StringComparison.Ordinal)))
        {
            return CourierOutcome.Shipped;
        }
        // Only an exact "return" or "paid return" counts as Returned. Longer wording such as
        // "return pending" goes to the fallback.
        if (s == "return" || s == "paid return")
        {
            return CourierOutcome.Returned;
        }
        if (s.Contains("exchange", StringComparison.Ordinal))
        {
            return CourierOutcome.Delivered;
        }
        // The fallback is given the original text, not the lower-cased, respaced copy.
        return CourierImportService.ClassifyStatus(status);
    }

    /// <summary>
    /// The tracking link is worked out again on every call from the stored codes and normalised
    /// phone.
    /// </summary>
    private static ShipmentDto ToShipment(CourierConsignment c) => new(
        c.Id, c.Courier, c.ConsignmentNo, c.TrackingCode, c.RawStatus, c.Outcome,
        c.CodAmount, c.DeliveryCharge, c.OrderedAt, c.LastSyncedAtUtc,
        CourierDispatchService.TrackingUrlFor(c.Courier, c.TrackingCode, c.ConsignmentNo, c.PhoneNormalized));

    /// <summary>
    /// The courier's public tracking link for a parcel; Steadfast needs the tracking
    /// code, Pathao the consignment number and phone, RedX the consignment number.
    /// </summary>
    internal static string? TrackingUrlFor(CourierProvider courier, string? trackingCode, string? consignmentNo, string? phone)
        => courier switch
        {
            CourierProvider.Steadfast => trackingCode is null ? null : SteadfastClient.TrackingUrl(trackingCode),
            CourierProvider.Pathao => PathaoClient.TrackingUrl(consignmentNo, phone ?? ""),
            CourierProvider.RedX => RedxClient.TrackingUrl(consignmentNo),
            _ => null,
        };

    /// <summary>
    /// Only an enabled RedX account is used: a missing, disabled or unreadable one gives the same
    /// "isn't set up" error.
    /// </summary>
    public async Task<Result<IReadOnlyList<RedxAreaDto>>> RedxAreasAsync(CancellationToken ct)
    {
        var redxAccount = await _db.CourierAccounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Provider == CourierProvider.RedX && a.IsEnabled, ct);
        var redxCredentials = redxAccount is null ? null : _secrets.Unprotect(redxAccount.CredentialsCipher);
        if (redxCredentials is null)
        {
            return Error.Validation("RedX isn't set up. Add it in Settings → Couriers.");
        }
        // The list only changes when RedX adds an area, so a day's cache is generous.
        try
        {
            // The cache key doesn't include an account id, so one fetched list serves every caller
            // for 24 hours. Each tuple's three items become the DTO's fields, and the list is
            // sorted by Name before it is cached.
            return Result.Success<IReadOnlyList<RedxAreaDto>>(await _cache.GetOrSetAsync(
                "courier:redx:areas", TimeSpan.FromHours(24), async t =>
                    (await new RedxClient(Http, redxCredentials).AreasAsync(t))
                        .Select(a => new RedxAreaDto(a.Item1, a.Item2, a.Item3))
                        .OrderBy(a => a.Name).ToList(), ct));
        }
        catch (CourierApiException e)
        {
            // Only a CourierApiException that reaches this point becomes a validation error. Other
            // exceptions propagate.
            return Error.Validation(e.Message);
        }
    }
}
