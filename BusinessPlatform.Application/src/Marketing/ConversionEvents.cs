namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// Standard conversion-event names. The canonical contract is
/// Purchase / CompleteRegistration / InitiateCheckout / AddPaymentInfo;
/// the remaining names are lifecycle events emitted from existing
/// funnel points. Naming follows the standard ecommerce event
/// convention, so the names are familiar from a public-marketing
/// perspective.
/// </summary>
public static class ConversionEvents
{
    /// <summary>
    /// Purchase is one of the four canonical names, so IsLifecycle returns false for it; events
    /// outside the lifecycle set fall through to false the same way.
    /// </summary>
    public const string Purchase = "Purchase";

    /// <summary>Fires once per new tenant, server-side in
    /// OnboardAccountCommand. Signup vs login are different funnel
    /// points and must not be collapsed into one event.</summary>
    public const string CompleteRegistration = "CompleteRegistration";
    /// <summary>Browser-only positive-action beacon on /marketing?pack=.</summary>
    public const string InitiateCheckout = "InitiateCheckout";
    /// <summary>Server-side at the POST /payment/initiate redirect — the
    /// visitor has chosen a method and is about to be sent into the
    /// provider's hosted form.</summary>
    public const string AddPaymentInfo = "AddPaymentInfo";
    /// <summary>Do NOT re-emit on upgrades — fires once per account.
    /// The signal is "this user started a trial", not "this user is
    /// on a paid tier".</summary>
    public const string StartTrial = "StartTrial";

    /// <summary>Server-side in CancelSubscriptionHandler. Value is
    /// intentionally null — the event is churn-telemetry, not
    /// revenue.</summary>
    public const string SubscriptionCancel = "SubscriptionCancel";

    /// <summary>Separate from Purchase because Purchase must stay
    /// paid-only; rejection is a recoverable funnel event. Value is
    /// the attempted tier amount (when known).</summary>
    public const string PaymentRejected = "PaymentRejected";

    /// <summary>A subscription paywall was shown to the user.</summary>
    public const string PaywallViewed = "PaywallViewed";

    /// <summary>Pricing/billing page was opened. This is a CTA/funnel
    /// signal.</summary>
    public const string BillingOpened = "BillingOpened";

    /// <summary>Profit report was displayed under a subscription
    /// restriction. A funnel marker.</summary>
    public const string ProfitReportViewed = "ProfitReportViewed";

    /// <summary>
    /// TrialExpired and the First* events below are customer-journey events that IsLifecycle
    /// reports as lifecycle; renaming one changes the string sent to destinations, not just the
    /// constant.
    /// </summary>
    public const string TrialExpired = "TrialExpired";

    /// <summary>
    /// A new lifecycle name must also get its own arm in IsLifecycle, otherwise the switch default
    /// classes it as canonical.
    /// </summary>
    public const string FirstProduct = "FirstProduct";

    /// <summary>
    /// The match is exact and case-sensitive, so "firstsale" is not lifecycle; a null argument also
    /// reaches the default arm and yields false.
    /// </summary>
    public const string FirstSale = "FirstSale";

    /// <summary>
    /// FirstDue is grouped with FirstSale and FirstProduct under the customer-journey comment in
    /// IsLifecycle, which treats all of them as lifecycle.
    /// </summary>
    public const string FirstDue = "FirstDue";

    /// <summary>Recorded when a logged-in user changes the
    /// marketing-consent preference. A consent change is a
    /// server-owned action.</summary>
    public const string MarketingConsentChanged = "MarketingConsentChanged";

    /// <summary>True for events that fire from additional funnel
    /// points beyond the canonical contract.</summary>
    public static bool IsLifecycle(string eventName) => eventName switch
    {
        SubscriptionCancel => true,
        ProfitReportViewed => true,
        PaymentRejected => true,
        PaywallViewed => true,
        BillingOpened => true,
        // Customer-journey lifecycle events.
        TrialExpired => true,
        FirstProduct => true,
        FirstSale => true,
        FirstDue => true,
        MarketingConsentChanged => true,
        _ => false,
    };
}
