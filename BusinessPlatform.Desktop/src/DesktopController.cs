namespace BusinessPlatform.Desktop;

using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Desktop.Cloud;
using BusinessPlatform.Desktop.Licensing;
using BusinessPlatform.Desktop.Sync;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The desktop's license, account and cloud surface under <c>/api/desktop</c>.
/// Owner-only steps require the signed-in account to own a shop, so staff can use the
/// desktop but never rebind the machine's cloud session.
/// </summary>
[ApiController]
[Route("api/desktop")]
public sealed class DesktopController(
  DesktopLicenseManager licenses,
  DesktopSyncManager sync,
  DesktopCloudSession cloudSession,
  CloudClient cloud,
  ICurrentUser user,
  AppDbContext db,
  IOptions<DesktopOptions> options,
  DuplicateCanceller duplicates)
  : ControllerBase
{
  [AllowAnonymous]
  [HttpGet("status")]
  public async Task<IActionResult> Status(CancellationToken ct)
  {
    var current = licenses.Current;
    // IgnoreQueryFilters makes rows hidden by the context's global filters count as well. signedIn
    // is true as soon as any profile row exists.
    var signedIn = await db.AccountProfiles.IgnoreQueryFilters().AnyAsync(ct);
    var platform = DesktopPlatform.Normalize(options.Value.Platform);

    return Ok(new
    {
      flavor = "desktop",
      signedIn,
      kind = options.Value.Flavor,
      platform,
      appVersion = options.Value.AppVersion,
      device = new { id = licenses.Device.DeviceId, name = licenses.DeviceName },
      licenseServices = cloud.Configured,
      license = new
      {
        status = current.Status.ToString().ToLowerInvariant(),
        valid = current.IsValid,
        message = current.Message,
        customer = current.Claims?.CustomerName,
        keyHint = current.Claims?.KeyHint,
        plan = current.Claims?.PlanCode,
        kind = current.Claims?.Kind,
        entitlements = current.Claims?.Entitlements ?? Array.Empty<string>(),
        maxDevices = current.Claims?.MaxDevices,
        maxMobileDevices = current.Claims?.MaxMobileDevices,
        seriesCode = current.Claims?.SeriesCode,
        sharesWrites = current.Claims?.SharesWrites ?? false,
        expiresAtUtc = current.Claims?.ExpiresAtUtc,
        cloudServicesUntilUtc = current.Claims?.CloudServicesUntilUtc,
        lastRefreshUtc = current.LastRefreshUtc,
      },
    });
  }

  [AllowAnonymous]
  [HttpPost("license/activate")]
  public async Task<IActionResult> Activate([FromBody] ActivateInput input, CancellationToken ct)
  {
    // A missing key is passed as an empty string. The manager decides what an empty key means.
    var outcome = await licenses.ActivateAsync(input.LicenseKey ?? "", input.DeviceName, input.ReplaceActivationId, ct);
    return Ok(outcome);
  }

  /// <summary>
  /// Activate the license held by a Cytanex Cloud account: the device signs in with the
  /// account's email or phone and password, then activates for that account, which leaves
  /// the machine signed in and ready to sync.
  /// </summary>
  /// <remarks>
  /// Anonymous on purpose: this runs before any account exists on the machine.
  /// </remarks>
  [AllowAnonymous]
  [HttpPost("license/activate-account")]
  public async Task<IActionResult> ActivateAccount([FromBody] ActivateAccountInput input, CancellationToken ct)
  {
    // The cloud is asked first, under the email or phone and password the account
    // was created with.
    var (signedIn, error, cloudUser) = await cloudSession.SignInAsync(input.Email ?? "", input.Password ?? "", ct);

    // A failed sign-in is answered with 200 and a failed outcome, not an error status, like every
    // other outcome of this route.
    if (!signedIn) return Ok(DesktopLicenseOutcome.Fail("sign_in", error));

    var (state, accessToken) = await cloudSession.AccessTokenAsync(ct, false);

    if (state != CloudTokenState.Ok)
      return Ok(DesktopLicenseOutcome.Fail("offline", "Cytanex Cloud could not be reached. Check the internet connection."));

    var outcome = await licenses.ActivateForAccountAsync(
      accessToken!, input.DeviceName, input.ReplaceActivationId, ct);

    // The contact lookup is skipped when activation fails, so the failed outcome is returned
    // unchanged.
    if (!outcome.Ok) return Ok(outcome);

    // The reply names the account's email and phone, so the app can show which
    // account this device now belongs to.
    var contact = await cloud.AccountContactAsync(accessToken!, ct);

    // The email falls back to the signed-in cloud user's email when the contact lookup fails. The
    // phone has no fallback and is null then.
    return Ok(outcome with
    {
      AccountEmail = (contact.Ok ? contact.Value?.Email : null) ?? cloudUser?.Email,
      AccountPhone = contact.Ok
        ? PhoneIdentity.CanonicalBdMobile(contact.Value?.Phone)
        : null,
    });
  }

  [AllowAnonymous]
  [HttpPost("license/trial")]
  public async Task<IActionResult> Trial([FromBody] TrialInput input, CancellationToken ct)
  {
    var outcome = await licenses.StartTrialAsync(input.DeviceName, ct);
    return Ok(outcome);
  }

  [AllowAnonymous]
  [HttpGet("buy/offers")]
  public async Task<IActionResult> Store(CancellationToken ct)
  {
    var result = await cloud.StoreAsync(ct);
    return result.Ok ? Ok(result.Value) : Ok(new { ok = false, error = result.Error });
  }

  /// <summary>
  /// What an offer code would do to the plan being bought, without redeeming it. The
  /// desktop calls this while the order is being filled in: a code is worked out against
  /// the plan it would apply to.
  /// </summary>
  [AllowAnonymous]
  [HttpGet("buy/coupon")]
  public async Task<IActionResult> PreviewCoupon(
    [FromQuery] string code, [FromQuery] string planCode, [FromQuery] string? product,
    CancellationToken ct)
  {
    var result = await cloud.PreviewCouponAsync(
      code ?? "", planCode ?? "", string.IsNullOrWhiteSpace(product) ? licenses.DefaultProduct : product, ct);

    return result.Ok && result.Value is { } preview
      ? Ok(preview)
      : Ok(new { ok = false, error = "Checking an offer code needs the internet. Connect and try again." });
  }

  [AllowAnonymous]
  [HttpPost("buy/orders")]
  public async Task<IActionResult> PlaceOrder([FromBody] OrderInput input, CancellationToken ct)
  {
    var outcome = await licenses.PlaceOrderAsync(
      input.PlanCode ?? "", input.WithCloudSync,
      input.Name ?? "", input.Phone ?? "", input.Email,
      input.MethodId ?? "", input.SenderNumber ?? "", input.TrxId ?? "", ct,
      input.Product, input.CouponCode);

    // Offline is checked before Ok, so an unreachable cloud gets its own message rather than the
    // generic error.
    if (outcome.Offline)
      return Ok(new { ok = false, error = "Placing an order needs the internet. Connect and try again." });

    // Both branches build an anonymous object with the same members and types, which the
    // conditional needs. The casts give the null members their types.
    return Ok(outcome.Ok
      ? new { ok = true, error = (string?)null, order = OrderView(licenses.CurrentOrder()), couponRefused = outcome.Value?.CouponRefused }
      : new { ok = false, error = outcome.Error, order = (object?)null, couponRefused = (string?)null });
  }

  [AllowAnonymous]
  [HttpGet("buy/orders/current")]
  public async Task<IActionResult> CurrentOrder(CancellationToken ct)
  {
    var order = licenses.CurrentOrder();

    if (order is null) return Ok(new { order = (object?)null });

    // The checker asks on purpose: this is the call that turns a verified
    // payment into the order's license, so the device need not wait for the
    // background refresher to be told of it.
    var outcome = await licenses.ClaimOrderAsync(ct);

    // A successful claim turns the order into the license, so no pending order is shown any more.
    // A failed one keeps it visible next to the outcome.
    return Ok(new { order = outcome.Ok ? (object?)null : OrderView(order), outcome });
  }

  [AllowAnonymous]
  [HttpDelete("buy/orders/current")]
  public IActionResult ForgetOrder()
  {
    licenses.ForgetOrder();
    return NoContent();
  }

  private static object? OrderView(DesktopLicenseManager.PendingOrder? order) => order is null ? null : new
  {
    orderId = order.OrderId,
    plan = order.PlanCode,
    withCloudSync = order.WithCloudSync,
    amount = order.Amount,
    currency = order.CurrencyCode,
    trxId = order.TrxId,
    placedAtUtc = order.PlacedAtUtc,
  };

  [AllowAnonymous]
  [HttpPost("license/refresh")]
  public async Task<IActionResult> Refresh(CancellationToken ct)
  {
    await licenses.RefreshAsync(ct);
    // The reply is the full status, so the app gets the refreshed license in the same call.
    return await Status(ct);
  }

  [Authorize]
  [HttpPost("license/deactivate")]
  public async Task<IActionResult> Deactivate(CancellationToken ct)
  {
    if (!await IsOwnerAsync(ct)) return Refuse(403, "Only the shop owner can do this.");

    var (ok, error) = await licenses.DeactivateAsync(ct);
    return ok ? NoContent() : Refuse(400, error);
  }

  // Cytanex Cloud sign-in rebinds the machine's single cloud session, so the owner
  // alone may connect another account - staff can use the desktop, never connect it.
  [Authorize]
  [HttpPost("cloud/sign-in")]
  public async Task<IActionResult> CloudSignIn([FromBody] CloudSignInInput input, CancellationToken ct)
  {
    // allowNoBusiness lets the first account on a fresh machine connect the cloud before any shop
    // exists here.
    if (!await IsOwnerAsync(ct, allowNoBusiness: true)) return Refuse(403, "Only the shop owner can connect Cytanex Cloud.");
    var (ok, error, cloudUser) = await cloudSession.SignInAsync(input.Email ?? "", input.Password ?? "", ct);
    return ok ? Ok(new { email = cloudUser!.Email, displayName = cloudUser.DisplayName }) : Refuse(400, error);
  }

  /// <summary>
  /// The first sign-in on a device that has no account yet: only with an active license,
  /// and only while no account exists here. The reply names the cloud account's email
  /// and phone.
  /// </summary>
  [AllowAnonymous]
  [HttpPost("cloud/first-sign-in")]
  public async Task<IActionResult> CloudFirstSignIn([FromBody] CloudSignInInput input, CancellationToken ct)
  {
    var license = licenses.Current;

    // The license is checked before the account check and before the cloud is contacted. A device
    // without a valid license never reaches the sign-in.
    if (license is null || !license.IsValid)
      return Refuse(400, "This device's license is not active.");

    var hasAccount = await db.AccountProfiles.IgnoreQueryFilters().AnyAsync(ct);

    // This route is only for the very first account. Once any profile exists, including filtered
    // ones, the caller must go through the normal sign-in.
    if (hasAccount)
      return Refuse(403, "This device already has an account. Sign in to it first.");

    var (ok, error, cloudUser) = await cloudSession.SignInAsync(input.Email ?? "", input.Password ?? "", ct);

    if (!ok) return Refuse(400, error);

    // The answer says whose account this device just signed in as.
    var (state, accessToken) = await cloudSession.AccessTokenAsync(ct, false);

    // contact stays null when no token could be had. The pattern checks below treat null like a
    // failed lookup and fall back to the sign-in's email.
    var contact = state == CloudTokenState.Ok
      ? await cloud.AccountContactAsync(accessToken!, ct)
      : null;

    return Ok(new
    {
      email = (contact is { Ok: true } ? contact.Value?.Email : null) ?? cloudUser!.Email,
      phone = contact is { Ok: true } ? PhoneIdentity.CanonicalBdMobile(contact.Value?.Phone) : null,
    });
  }

  [Authorize]
  [HttpPost("cloud/sign-out")]
  public async Task<IActionResult> CloudSignOut(CancellationToken ct)
  {
    if (!await IsOwnerAsync(ct)) return Refuse(403, "Only the shop owner can do this.");

    // Shops still linked to the cloud must be unlinked first: once the cloud
    // session is gone, their writes cannot be sent for the account they belong to.
    if ((await sync.StatusAsync(user.UserId, ct)).Links.Count > 0)
      return Refuse(400, "Unlink your shops from the cloud before signing out.");

    await cloudSession.SignOutAsync(ct);
    return NoContent();
  }

  /// <summary>
  /// Take a new password for the device's owner on one proof: the license key, or a
  /// Cytanex Cloud sign-in whose verified email or phone matches the account.
  /// Staff get a new password from the shop's own owner.
  /// </summary>
  /// <remarks>
  /// Five failed tries lock this route for fifteen minutes.
  /// </remarks>
  [AllowAnonymous]
  [HttpPost("account/reset-password")]
  public async Task<IActionResult> ResetOwnerPassword(
    [FromBody] ResetOwnerPasswordInput input,
    [FromServices] IDevicePasswordSetter passwords,
    [FromServices] BusinessPlatform.Application.Accounts.IAccountProfileService profiles,
    [FromServices] ILogger<DesktopController> log,
    CancellationToken ct)
  {
    if (ResetAttempts.Locked())
      return Refuse(429, "Too many tries. Wait 15 minutes and try again.");

    // The try taken by Locked() is given back when this request ends, however it ends.
    using var slot = new ResetSlot();

    var profile = await FindProfileAsync(input.Login ?? "", profiles, ct);

    // An unknown login counts toward the lockout like a wrong proof. Otherwise logins could be
    // tried without limit.
    if (profile is null)
    {
      ResetAttempts.Failed();
      return Refuse(400, "That does not match this device's owner. Check what you typed. Staff get a new password from their shop owner.");
    }

    // Before the proof: an account that is a member of a shop here but owns none
    // is staff, and staff get a new password from their shop owner.
    var isStaff =
      !await db.Businesses.IgnoreQueryFilters().AnyAsync(
        b => b.OwnerUserId == profile.UserId && !b.IsDeleted, ct)
      && await db.BusinessMembers.IgnoreQueryFilters().AnyAsync(
        m => m.AegisUserId == profile.UserId, ct);

    // Staff are counted as a failure and get the same text as a mismatch, so the reply never tells
    // a staff login apart from an unknown one.
    if (isStaff)
    {
      ResetAttempts.Failed();
      return Refuse(400, "That does not match this device's owner. Check what you typed. Staff get a new password from their shop owner.");
    }

    bool? proved;

    if (!string.IsNullOrWhiteSpace(input.LicenseKey))
    {
      proved = await licenses.ConfirmKeyAsync(input.LicenseKey, ct);
    }
    else
    {
      // Otherwise the owner proves themselves with their Cytanex Cloud sign-in.
      var signIn = await cloud.SignInAsync(
        (input.CloudLogin ?? "").Trim(), input.CloudPassword ?? "",
        "desktop-" + licenses.Device.DeviceId, ct);

      // The proof has three states. Null means offline and is answered differently from false,
      // which means the sign-in or the match failed.
      if (signIn.Offline) proved = null;
      else if (!signIn.Ok || signIn.Value is null) proved = false;
      else
      {
        var me = await cloud.AccountContactAsync(signIn.Value.AccessToken, ct);
        // This is null when the cloud phone has no canonical form. The null check below stops a
        // missing cloud phone from matching an owner profile that also has none.
        var cloudPhone = PhoneIdentity.CanonicalBdMobile(me.Value?.Phone);

        // The cloud account must be the account the reset is for: a verified email
        // that matches, or else a verified phone that matches. Unverified contacts
        // prove nothing.
        proved =
          me.Value?.EmailVerified == true
            && string.Equals(me.Value.Email, profile.Email, StringComparison.OrdinalIgnoreCase)
          || me.Value?.PhoneVerified == true
            && cloudPhone is not null
            && cloudPhone == PhoneIdentity.CanonicalBdMobile(profile.Phone);
      }
    }

    // An unreachable cloud returns before Failed(), so an outage never uses up any of the five
    // tries.
    if (proved is null)
      return Refuse(400, "Checking this needs the internet. Connect and try again.");

    if (proved != true)
    {
      ResetAttempts.Failed();
      return Refuse(400, "That does not match this device's owner. Check what you typed. Staff get a new password from their shop owner.");
    }

    await passwords.SetAsync(profile.UserId, input.NewPassword, ct);
    ResetAttempts.Clear();
    log.LogWarning("The owner password of this device was reset for user {UserId}.", profile.UserId);

    return NoContent();
  }

  /// <summary>
  /// The account being asked about: by email when the login holds an @, otherwise by
  /// its canonical phone, and only when exactly one account has that phone.
  /// </summary>
  private async Task<BusinessPlatform.Domain.Accounts.AccountProfile?> FindProfileAsync(
    string login, BusinessPlatform.Application.Accounts.IAccountProfileService profiles, CancellationToken ct)
  {
    login = login.Trim();

    // A login with an @ is treated as an email and compared case-insensitively. Any other login
    // must first become a canonical phone.
    if (login.Contains('@'))
      return await db.AccountProfiles.IgnoreQueryFilters().FirstOrDefaultAsync(
        p => p.Email.ToLower() == login.ToLower(), ct);

    var phone = PhoneIdentity.CanonicalBdMobile(login);

    if (phone is null) return null;

    var ids = await profiles.UserIdsByPhoneAsync(phone, ct);

    // Zero matches and several matches both give null. A phone shared by more than one account
    // cannot say whose password is being reset.
    return ids.Count == 1
      ? await db.AccountProfiles.IgnoreQueryFilters().FirstOrDefaultAsync(p => p.UserId == ids[0], ct)
      : null;
  }

  /// <summary>
  /// In-memory and for the whole device: five failed tries lock resets for fifteen
  /// minutes. The failure count advances under the same lock the lockout is checked
  /// and cleared under, so a parallel burst in the same moment cannot buy any number
  /// of proof checks above the five allowed.
  /// </summary>
  private static class ResetAttempts
  {
    private static readonly object Gate = new();
    /// <summary>
    /// These fields are static, so one count and one lockout are shared by every request in the
    /// process. Restarting the process resets both.
    /// </summary>
    private static int _failures;
    private static int _pending;
    private static DateTimeOffset _lockedUntil;

    public static bool Locked()
    {
      // _lockedUntil starts at its default of DateTimeOffset.MinValue, so resets are open until
      // the first lockout. The lock is lifted by time passing, not by Clear.
      lock (Gate)
      {
        // Tries still being checked count as well, so a burst cannot pass five before any of
        // them is counted as failed.
        if (DateTimeOffset.UtcNow < _lockedUntil || _failures + _pending >= 5) return true;
        _pending++;
        return false;
      }
    }

    public static void Failed()
    {
      lock (Gate)
      {
        // Only the fifth failure in a row sets the lock: the first four return here. The fifth
        // resets the count to zero and locks until now plus fifteen minutes, so after the lock
        // ends another five failures are needed to lock again.
        if (++_failures < 5) return;

        _failures = 0;
        _lockedUntil = DateTimeOffset.UtcNow.AddMinutes(15);
      }
    }

    public static void Clear()
    {
      // Only the count is reset. _lockedUntil is left as it is, which is harmless because Clear
      // runs only after a successful reset, and that cannot happen while Locked() is true.
      lock (Gate) { _failures = 0; }
    }

    public static void Release()
    {
      lock (Gate) { _pending--; }
    }
  }

  private sealed class ResetSlot : IDisposable
  {
    public void Dispose() => ResetAttempts.Release();
  }

  /// The businesses on the signed-in cloud account, with the ones this device already
  /// tracks marked: what the link page picks from, so an owner with several shops
  /// never has to paste an id out of Cytanex Cloud.
  [Authorize]
  [HttpGet("cloud/businesses")]
  public async Task<IActionResult> CloudBusinesses(CancellationToken ct)
  {
    var (state, accessToken) = await cloudSession.AccessTokenAsync(ct, false);

    if (state != CloudTokenState.Ok)
      return Refuse(400, state == CloudTokenState.Offline
        ? "Cytanex Cloud could not be reached."
        : "Sign in to Cytanex Cloud first.");

    var result = await cloud.BusinessesAsync(accessToken!, ct);

    if (!result.Ok) return Refuse(400, result.Error ?? "Could not load your cloud shops.");

    // The local ids are loaded once and matched in memory, including shops hidden by the context's
    // filters.
    var local = await db.Businesses.IgnoreQueryFilters().Select(b => b.Id).ToListAsync(ct);

    // Value is read only after Ok was checked above.
    return Ok(result.Value!.Select(b => new { id = b.Id, name = b.Name, linkedHere = local.Contains(b.Id) }));
  }

  [Authorize]
  [HttpGet("sync/status")]
  public async Task<IActionResult> SyncStatus(CancellationToken ct)
  {
    var status = await sync.StatusAsync(user.UserId, ct);
    return Ok(status);
  }

  [Authorize]
  [HttpPost("sync/wake")]
  public IActionResult Wake([FromServices] DesktopSyncState state)
  {
    state.Wake();
    return NoContent();
  }

  [Authorize]
  [HttpPost("sync/link")]
  public async Task<IActionResult> Link([FromBody] BusinessInput input, CancellationToken ct)
  {
    var outcome = await sync.LinkAsync(user.UserId, input.BusinessId, ct);
    return Outcome(outcome);
  }

  [Authorize]
  [HttpPost("sync/import")]
  public async Task<IActionResult> Import([FromBody] BusinessInput input, CancellationToken ct)
  {
    // A desktop shop must be created for the login it will be used with, and this
    // fetches the cloud's shops under that login: the shops belong to the one who
    // owns them.
    if (!await IsOwnerAsync(ct, allowNoBusiness: true)) return Refuse(403, "Only a shop owner can do this.");

    try
    {
      var outcome = await sync.ImportAsync(user.UserId, input.BusinessId, ct);
      return Outcome(outcome);
    }
    catch (BusinessSnapshotTooNewException tooNew)
    {
      return UpdateRequired(tooNew);
    }
  }

  [Authorize]
  [HttpPost("sync/unlink")]
  public async Task<IActionResult> Unlink([FromBody] BusinessInput input, CancellationToken ct)
  {
    var outcome = await sync.UnlinkAsync(user.UserId, input.BusinessId, ct);
    return Outcome(outcome);
  }

  /// <summary>
  /// Stop tracking this shop and keep everything on this computer as it is.
  /// </summary>
  [Authorize]
  [HttpPost("sync/disconnect-keep")]
  public async Task<IActionResult> DisconnectKeep([FromBody] BusinessInput input, CancellationToken ct)
  {
    var outcome = await sync.DisconnectKeepChangesAsync(user.UserId, input.BusinessId, ct);
    return Outcome(outcome);
  }

  [Authorize]
  [HttpPost("sync/merge")]
  public async Task<IActionResult> Merge([FromBody] MergeInput input, CancellationToken ct)
  {
    if (!await IsOwnerAsync(ct)) return Refuse(403, "Only the shop owner can do this.");

    // The UI's switch is not enough, a caller can send any number and the enum
    // binder does not refuse it, so an unknown mode is turned away here.
    if (!Enum.IsDefined(input.Mode)) return Refuse(400, "Unknown merge choice.");

    try
    {
      var outcome = await sync.MergeAsync(
        user.UserId, input.BusinessId, input.Mode, input.DeviceIsMain, ct,
        false);

      // Records that need deciding come back as a conflict for the owner to review.
      if (outcome.Review is { Pairs.Count: > 0 } review)
        return Conflict(new { error = outcome.Error, code = "check_records", review });

      // Waiting cancels run only after a merge that succeeded. A failed merge returns 400 without
      // running them.
      if (outcome.Ok)
        // The same answers the duplicate check uses, for cancels queued
        // while their target was waiting to synchronise.
        await sync.RunWaitingCancelsAsync(input.BusinessId, Cancel);

      return outcome.Ok ? Ok(outcome) : Refuse(400, outcome.Error);
    }
    catch (BusinessSnapshotTooNewException tooNew)
    {
      return UpdateRequired(tooNew);
    }
  }

  // No CancellationToken parameter: this is handed in as a Func of four arguments,
  // and a cancel, once started, runs to the end.
  private Task<CancelAnswer> Cancel(Guid business, string table, Guid id, string reason)
    => duplicates.CancelAsync(business, table, id, reason, CancellationToken.None);

  [Authorize]
  [HttpPost("sync/merge/check")]
  public async Task<IActionResult> CheckRecords(
    [FromBody] BusinessInput input, CancellationToken ct)
  {
    if (!await IsOwnerAsync(ct)) return Refuse(403, "Only the shop owner can do this.");

    try
    {
      var (ok, error, review) = await sync.PreviewAsync(user.UserId, input.BusinessId, ct);

      // Queued cancels run before the review is read again, so it no longer
      // lists them as waiting.
      if (ok && review is { Waiting.Count: > 0 })
      {
        await sync.RunWaitingCancelsAsync(input.BusinessId, Cancel);

        // The review is read again only when cancels actually ran. Otherwise the preview's own
        // review is returned as it is.
        review = await sync.ReviewAsync(input.BusinessId, ct);
      }

      // No review means nothing to decide: an empty one says so.
      return ok
        ? Ok(review ?? new DuplicateReview(input.BusinessId, DateTimeOffset.UtcNow, Array.Empty<DesktopMergeDuplicate>(), null))
        : Refuse(400, error);
    }
    catch (BusinessSnapshotTooNewException tooNew)
    {
      return UpdateRequired(tooNew);
    }
  }

  [Authorize]
  [HttpPost("sync/merge/resolve")]
  public async Task<IActionResult> ResolveDuplicates(
    [FromBody] ResolveDuplicatesInput input, CancellationToken ct)
  {
    if (!await IsOwnerAsync(ct)) return Refuse(403, "Only the shop owner can do this.");

    try
    {
      var outcome = await sync.ResolveAsync(
        user.UserId, input.BusinessId, input.Decisions ?? Array.Empty<DuplicateDecision>(), Cancel, ct);

      return outcome.Ok ? Ok(outcome) : Refuse(400, outcome.Error);
    }
    catch (BusinessSnapshotTooNewException tooNew)
    {
      return UpdateRequired(tooNew);
    }
  }

  [Authorize]
  [HttpPost("sync/verify")]
  public async Task<IActionResult> Verify([FromBody] BusinessInput input, CancellationToken ct)
  {
    var report = await sync.VerifyAsync(user.UserId, input.BusinessId, ct);
    return report.Ok ? Ok(report) : Refuse(400, report.Error);
  }

  /// <summary>
  /// Clears the sync's failure backoff, starts a pass and waits up to thirty seconds
  /// for it, then answers with the sync status.
  /// </summary>
  [Authorize]
  [HttpPost("sync/run")]
  public async Task<IActionResult> Run(
    [FromServices] DesktopSyncState state,
    [FromServices] DesktopSyncStore store,
    CancellationToken ct)
  {
    // The backoff is cleared first, so the pass this request starts is not held back by earlier
    // failures.
    await store.ClearBackoffAsync(ct);
    // The round is taken before the nudge, so a pass that starts and ends right after Nudge()
    // still completes the task being awaited.
    var round = state.NextRoundAsync();
    state.Nudge();
    // NextRound completes after the manager runs one pass.
    await Task.WhenAny(round, Task.Delay(TimeSpan.FromSeconds(30), ct));

    var status = await sync.StatusAsync(user.UserId, ct);
    return Ok(status);
  }

  [Authorize]
  [HttpGet("sync/parked")]
  public async Task<IActionResult> Parked([FromQuery] Guid businessId, CancellationToken ct)
  {
    var parked = await sync.ParkedAsync(businessId, ct);
    return Ok(parked);
  }

  [Authorize]
  [HttpPost("sync/parked/{commandId:guid}/retry")]
  public async Task<IActionResult> Retry(Guid commandId, CancellationToken ct)
  {
    if (!await IsOwnerAsync(ct)) return Refuse(403, "Only the shop owner can do this.");
    // A false result is answered with 409 and sends the owner to a whole-shop merge instead of
    // retrying.
    return await sync.RetryAsync(commandId, ct)
      ? NoContent()
      // False means the change was too big to send on its own. "Merge with cloud" carries
      // the shop's whole book in one request.
      : Refuse(409, "This change is too large to send on its own. Press Merge with cloud: it carries the whole shop.");
  }

  [Authorize]
  [HttpPost("sync/parked/{commandId:guid}/skip")]
  public async Task<IActionResult> Skip(Guid commandId, CancellationToken ct)
  {
    if (!await IsOwnerAsync(ct)) return Refuse(403, "Only the shop owner can do this.");
    return await sync.SkipAsync(commandId, ct)
      ? NoContent()
      : Refuse(409, "This change is too large to send on its own. Press Merge with cloud: it carries the whole shop.");
  }

  /// <summary>
  /// The owner of a shop always passes; with <paramref name="allowNoBusiness"/> an account
  /// that is not a member of any shop here passes too.
  /// </summary>
  private async Task<bool> IsOwnerAsync(CancellationToken ct, bool allowNoBusiness = false)
  {
    // Deleted shops do not count, so owning only a deleted shop does not make an account the
    // owner.
    if (await db.Businesses.IgnoreQueryFilters().AnyAsync(b => b.OwnerUserId == user.UserId && !b.IsDeleted, ct))
      return true;

    if (!allowNoBusiness) return false;

    // A desktop shop is created by the account that signs in to it, owner by definition.
    // Importing one is the first thing that account does on such a machine, so there is
    // nothing to own yet; only staff of a shop here are turned away.
    return !await db.BusinessMembers.IgnoreQueryFilters().AnyAsync(
      m => m.AegisUserId == user.UserId, ct);
  }

  private IActionResult Outcome((bool ok, string? error) result)
    => result.ok ? NoContent() : Refuse(400, result.error);

  /// <summary>
  /// This is a 409 carrying code "update_required" and the missing list, so the app can tell
  /// "update first" apart from the 400 refusals made by Refuse.
  /// </summary>
  private static ObjectResult UpdateRequired(BusinessSnapshotTooNewException e) => new(new ProblemDetails
  {
    Status = StatusCodes.Status409Conflict,
    Title = "Cytanex Desktop",
    Detail = e.Message,
    Extensions = { ["code"] = "update_required", ["missing"] = e.Missing },
  }) { StatusCode = StatusCodes.Status409Conflict };

  private ObjectResult Refuse(int status, string? detail) => new(new ProblemDetails
  {
    Status = status,
    Title = "Cytanex Desktop",
    Detail = detail,
  })
  { StatusCode = status };
}
