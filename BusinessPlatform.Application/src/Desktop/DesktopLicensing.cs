namespace BusinessPlatform.Application.Desktop;

/// <summary>Contracts for the DESKTOP OFFLINE LICENSING slice. This is the SERVER half
/// (self-hosted on the VPS, not Cloudflare); it has no
/// Infrastructure/Api dependencies, which is why the crypto is abstracted behind
/// <see cref="Abstractions.IDesktopLicenseCrypto"/>.</summary>
public interface IDesktopLicenseService
{
    /// <summary>Checks credentials, then issues a token.</summary>
    Task<DesktopLicenseOutcome> ActivateAsync(DesktopActivateRequest input, CancellationToken ct);

    /// <summary>Activation for a signed-in account. NOT anonymous: the endpoint needs a
    /// valid CRM token FIRST, which is how the account is known.</summary>
    Task<DesktopLicenseOutcome> ActivateForAccountAsync(Guid userId, DesktopActivateRequest input, CancellationToken ct);

    /// <summary>ACTIVATION phase only. Checks credentials and reports WHY signing CANNOT yet
    /// happen: a brand-new customer still owes a summary read and consent
    /// (<c>CustomerWelcomePending</c>); a returning one still owes consent to the CURRENT
    /// agreement (<c>WelcomeConsentRequired</c> — the standing acknowledgement covers today's
    /// edition, NOT "THIS device", since a new device is its own agreement); having a current
    /// Desktop agreement — renewal window included — does not count.</summary>
    Task<DesktopLicenseOutcome> StartTrialAsync(DesktopActivateRequest input, CancellationToken ct);

    /// <summary>Self-serve activation straight from the CRM: the account already
    /// authenticated, so there's no product_id/license_key — just the chosen license row
    /// and a machine_id.</summary>
    Task<DesktopLicenseOutcome> ActivateLicenseAsync(Guid licenseId, DesktopActivateRequest input, CancellationToken ct);

    /// <summary>Re-issues a fresh token (new <c>issuedAt</c>/<c>validUntil</c>) for an
    /// EXISTING activation (the one whose token was passed — product + kind + machine_id
    /// all come from it). Doesn't change <c>expires_at</c>, seats, or the license's status;
    /// the previous manifest stays valid until its own <c>validUntil</c> — this is the
    /// planned, deliberately gentle version of revocation v1 lacks.</summary>
    Task<DesktopLicenseOutcome> RefreshAsync(DesktopRefreshRequest input, CancellationToken ct);

    /// <summary>Tells the server AT THIS MOMENT that a device stopped using the product. The
    /// token's own expiry would reopen the seat hours later — no event, no record of when it
    /// stopped; this carries the one thing a token can't: knowledge beyond its own signature.
    /// NOT AllowAnonymous, and NO matching activation is still not an error (the desktop wipes
    /// locally on every sign-out) — the answer is worded the same for every input, so nobody
    /// can use it to read which licenses and devices exist (the same care as the other paths).
    /// Secret-gated, not token-gated: see <see cref="DesktopDeactivateRequest"/> for why and
    /// for what it leaves unsolved.</summary>
    Task<BusinessPlatform.Application.Common.Result> DeactivateAsync(DesktopDeactivateRequest input, CancellationToken ct);

    /// <summary>Revocation check for the CALLER's own session — not for a device: a licence
    /// cut off here would die in every browser at once. "This session is fine" is computed
    /// per request from the <c>sid</c> the caller's token carries. Serves the middleware's
    /// fail-open/fail-closed decision.</summary>
    Task<DesktopLicenseClaims> ValidateLiveAsync(string token, CancellationToken ct);

    /// <summary>Paged list of the distinct LICENSES (not the activations hanging off them —
    /// that flat a view is the list finding's own name: methodically finding one used to mean
    /// paging through ONE MACHINE's entire history). Conditional, never optional: unfiltered,
    /// "present wins over absent" makes a still-valid row of a License the signer has stopped
    /// trusting READ as 'current' — the opposite of this slice's own rule — while a truncated
    /// _issuedTokens page says 'absent'. A revoked row still shows if it's the LATEST
    /// activation of an otherwise-current license; the UI must say why.</summary>
    Task<BusinessPlatform.Application.Common.PagedResult<DesktopLicenseDto>> ListAsync(
        BusinessPlatform.Application.Common.PageRequest page, CancellationToken ct,
        BusinessPlatform.Domain.Desktop.DesktopLicenseKind? kind = null, string? product = null);

    /// <summary>Detail of ONE license row's most-recently-issued, still-unexpired token.</summary>
    Task<BusinessPlatform.Application.Common.Result<DesktopLicenseDto>> GetAsync(Guid id, CancellationToken ct);

    /// <summary>Fleet version load from issued-token claims: latest claim per device; 'silent'
    /// = nothing heard since the window start (since its token still reads as issued). Tells
    /// the operator how many devices are carrying the threat an advisory raises, and whether
    /// a fix deadline is realistically met.</summary>
    Task<DesktopSyncOverviewDto> SyncOverviewAsync(DesktopSyncQuery query, CancellationToken ct);

    /// <summary>Operator issues a license straight from the CRM (no customer key entry, no
    /// pricing gate — see <c>Features.Api.DesktopLicensingEndpoints</c>'s issue route for why
    /// that's a named product decision).</summary>
    Task<BusinessPlatform.Application.Common.Result<DesktopLicenseIssuedDto>> IssueAsync(IssueDesktopLicenseInput input, CancellationToken ct);

    /// <summary>
    /// Changes an existing license row; the result carries the updated license, or a failure when
    /// the id does not resolve.
    /// </summary>
    Task<BusinessPlatform.Application.Common.Result<DesktopLicenseDto>> UpdateAsync(Guid id, UpdateDesktopLicenseInput input, CancellationToken ct);

    /// <summary>Operator-initiated version of the same release the customer flow does
    /// (<c>LicenseRelease</c>): the only way a seat comes back when the customer asking
    /// for one is the one on the dead/missing machine.</summary>
    Task<BusinessPlatform.Application.Common.Result<DesktopLicenseDto>> DeactivateDeviceAsync(Guid id, Guid activationId, CancellationToken ct);

    /// <summary>
    /// A reason is required so a revoked row can say why it shows, even as the latest activation of
    /// an otherwise-current license.
    /// </summary>
    Task<BusinessPlatform.Application.Common.Result<DesktopLicenseDto>> RevokeAsync(Guid id, string reason, CancellationToken ct);
    /// <summary>
    /// Undoes a revoke on the same license row; no reason is taken on the way back.
    /// </summary>
    Task<BusinessPlatform.Application.Common.Result<DesktopLicenseDto>> ReinstateAsync(Guid id, CancellationToken ct);
}

// ── Lifetime agreement ──

/// <summary>Operator settings. Legal names default to the platform COMPANY settings on read and
/// save (never stored as blank); the clause is reproduced ONLY on a Lifetime edition.</summary>
public interface ILifetimeAgreementService
{
    /// <summary>
    /// Legal names come back filled from the company settings when none are stored, never blank.
    /// </summary>
    Task<LifetimeAgreementSettingsDto> GetSettingsAsync(CancellationToken ct);

    /// <summary>Full save — omitted fields reset to default rather than staying stale.</summary>
    Task<BusinessPlatform.Application.Common.Result<LifetimeAgreementSettingsDto>> SaveSettingsAsync(
        LifetimeAgreementSettingsDto input, CancellationToken ct);

    /// <summary>Live agreement for a license (active-at, renewal grace) + feature clause (Lifetime only).</summary>
    Task<BusinessPlatform.Application.Common.Result<LifetimeAgreementDto>> GetAsync(Guid licenseId, CancellationToken ct);

    /// <summary>Emails the agreement as PDF when SMTP is configured (never a secret); the acknowledgement writes AFTER the send succeeds.</summary>
    Task<BusinessPlatform.Application.Common.Result> EmailAsync(
        Guid licenseId, EmailLifetimeAgreementInput input, CancellationToken ct);
}
