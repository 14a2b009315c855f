namespace BusinessPlatform.Email;

/// <summary>Every transactional email the platform sends. New templates are added at the end so stored enum values stay stable.</summary>
public enum EmailTemplate
{
    /// <summary>Confirm an email address (signup, or changing the address in settings).</summary>
    VerifyEmail,

    /// <summary>Welcome email once an account is created.</summary>
    Welcome,

    /// <summary>Password reset link.</summary>
    PasswordReset,

    /// <summary>Verification (one-time) code for reset / re-auth / safety confirmation.</summary>
    OneTimeCode,

    /// <summary>Payment proof submitted — tells the subscriber we have it and is reviewing.</summary>
    PaymentSubmitted,

    /// <summary>Payment verified — plan activated.</summary>
    PaymentVerified,

    /// <summary>Payment rejected — tells the subscriber to resubmit proof.</summary>
    PaymentRejected,

    /// <summary>Trial ending soon / trial ended.</summary>
    TrialEnding,

    /// <summary>Desktop app license activated — subscriber may now install quateTor.</summary>
    DesktopLicense,

    // ─── Win-back outreach (sent by an admin, filtered by offer usage) ───
    OutreachGettingStarted,
    /// <summary>
    /// Outreach entries share the same ordinal-stability rule: appending only, no reordering or
    /// removal between them.
    /// </summary>
    OutreachAddProducts,
    OutreachFirstSale,
    OutreachWeMissYou,
    OutreachPaidNotUsing,
    OutreachTrialEnding,
    OutreachTrialEnded,
    OutreachCustom,

    /// <summary>Sent once when a subscriber first links their WhatsApp number: team setup, the
    /// four bot commands, the daily recap, and where to reach us for help.</summary>
    OutreachWelcomeHelp,

    /// <summary>Admin campaign email: the dispatcher supplies the subject and the whole body
    /// (paragraphs, button, unsubscribe footer) in note_html.</summary>
    Campaign,

    /// <summary>The account mailer's name for <see cref="VerifyEmail"/>.</summary>
    EmailVerification = VerifyEmail,
}
