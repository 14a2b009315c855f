namespace BusinessPlatform.Application.Notifications;

/// <summary>
/// Outbound account e-mails for a customer's operator. Best-effort and speculative: each method builds the message, hands it to a
/// sender, and <b>never throws</b> — a missing SMTP config, a provider outage, or a bounce must not fail the call that triggered
/// it (registration, payment approval, plan change …). Callers either ignore the result or use it only to report "code sent" vs
/// "couldn't send right now" — neither case blocks the flow.
/// </summary>
public interface IAccountMailer
{
    /// <summary>Verification link for a self-registered account (onboarding). Includes the expiry hours so the mail can
    /// say "valid for 24 hours".</summary>
    Task<bool> SendEmailVerificationAsync(string toEmail, string name, string verifyUrl, int expiryHours, CancellationToken ct);

    /// <summary>Welcome + trial start, sent right after a successful self-register. No link — just next steps and a reminder to
    /// verify the e-mail (they may already have followed the link by the time this lands).</summary>
    Task<bool> SendWelcomeAsync(string toEmail, string name, int trialDays, CancellationToken ct);

    /// <summary>One-click password-reset link. <paramref name="expiryMinutes"/> shown in the body so the recipient knows it's
    /// short-lived (default 30, the same figure as the <c>forgot-password</c> page's own caption).</summary>
    Task<bool> SendPasswordResetAsync(string toEmail, string name, string resetUrl, int expiryMinutes, CancellationToken ct);

    /// <summary>The same password-reset or e-mail-verification step as <b>a 6-digit code</b> instead of a link — for people who'd
    /// rather paste a short code. The link flow stays available in parallel; this is just the "enter this code" alternative.
    /// <paramref name="forPasswordReset"/> switches the copy between "reset your password" and "confirm your e-mail".</summary>
    Task<bool> SendOneTimeCodeAsync(string toEmail, string name, string code, bool forPasswordReset, int expiryMinutes, CancellationToken ct);

    /// <summary>Tells the customer their subscription payment (with its <paramref name="trxId"/>) was received and is awaiting
    /// platform verification.</summary>
    Task<bool> SendPaymentSubmittedAsync(string toEmail, string name, string planName, string cycle, string currency, decimal amount, string trxId, CancellationToken ct);

    /// <summary>Tells the customer their submitted payment was verified and the subscription is now active until
    /// <paramref name="periodEnd"/>.</summary>
    Task<bool> SendPaymentVerifiedAsync(string toEmail, string name, string planName, DateTimeOffset periodEnd, CancellationToken ct);

    /// <summary>Tells the customer their submitted payment couldn't be verified, with the platform's reason (may be empty → a
    /// generic line).</summary>
    Task<bool> SendPaymentRejectedAsync(string toEmail, string name, string planName, string reason, CancellationToken ct);

    /// <summary>Desktop (Avionic / Nexpos) activation lifeline: an approved payment minted one fresh seat-1 offline
    /// licence — sent to the operator <b>and</b> each member e-mail saved on the payment. <paramref name="product"/> picks the
    /// install-and-activate copy (Avionic → the .NET "See Your Business" installer; Nexpos → the Electron pairing flow).</summary>
    Task<bool> SendDesktopLicenseAsync(string toEmail, string name, string planName, string licenseKey, DesktopLicenseMailProduct product, CancellationToken ct);

    /// <summary>T-minus renewal heads-up — <paramref name="daysLeft"/> is the bucket this e-mail stands for (7 / 3 /
    /// 1), not necessarily the exact number of days until the period end the job evaluated against: the bucket and the number in
    /// the sentence may legitimately differ by hours (a run that fires the moment the day turns over, a server whose UTC clock
    /// lags the operator's local clock). Once-per-day cache key on the other side — see <c>RenewalReminderJobs</c>.</summary>
    Task<bool> SendTrialEndingAsync(string toEmail, string name, int daysLeft, CancellationToken ct);
}
