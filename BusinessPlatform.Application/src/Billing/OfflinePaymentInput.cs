namespace BusinessPlatform.Application.Billing;

/// <summary>
/// One <b>offline</b> payment for an invoice: a bank transfer, a bKash or Nagad “send money”,
/// or cash. There is no gateway in that picture, so someone has to open the invoice and record it.
///
/// <para>A complimentary invoice (<c>free</c> or <c>offer</c>) records no money received.</para>
/// </summary>
public sealed record OfflinePaymentInput(
    string Method,
    decimal Amount        = 0m,
    string? Reference     = null,
    string? Note          = null,
    decimal? ListPrice    = null,
    string? DiscountLabel = null)
{
    /// <summary>
    /// These two strings are also the values IsComplimentary and Label match on, so renaming one
    /// means changing those checks too.
    /// </summary>
    public const string Free = "free";
    public const string Offer = "offer";

    /// <summary>Methods, in the order they appear in the picker.</summary>
    public static readonly string[] Methods = ["free", "offer", "cash", "bank", "bkash", "nagad", "other"];

    /// <summary>
    /// Discount and Received both depend on this, so a complimentary invoice always shows zero
    /// received and zero discount, e.g. list 500 marked free gives 0 and 0.
    /// </summary>
    public bool IsComplimentary => Method is "free" or "offer";

    /// <summary>What was paid — a complimentary invoice was not paid at all, so this is 0 for those.</summary>
    public decimal Received => IsComplimentary ? 0m : Amount;

    /// <summary>The gap between the list price and what was paid.</summary>
    public decimal Discount => (IsComplimentary || ListPrice is not > 0)
        ? 0m
        : Math.Max(0m, ListPrice!.Value - Received);

    /// <summary>
    /// Returns the first problem as a message to show, or null when the entry can be saved; checks
    /// run in order, so only one message appears at a time.
    /// </summary>
    public string? Validate()
    {
        if (!Methods.Contains(Method))
            return "Choose how it was paid.";
        if (Amount < 0)
            return "The amount cannot be negative.";
        if (ListPrice is < 0)
            return "The list price cannot be negative.";
        if (DiscountLabel is { Length: > 80 })
            return "The discount name is too long (max 80 characters).";
        // A zero amount is only accepted on a free or offer invoice.
        if (!IsComplimentary && Amount <= 0)
            return "Enter the amount received, or choose Free / Offer.";
        // An offer must be named in Note, while a free invoice may be recorded without one.
        if (IsComplimentary && string.IsNullOrWhiteSpace(Note) && Method == Offer)
            return "Name the offer (e.g. \"Eid 50% off\").";
        return null;
    }

    /// <summary>A short name for how it was paid, for lines such as “Paid by Nagad”.</summary>
    public static string Label(string method) => method switch
    {
        Free  => "Free",
        Offer => "Offer",
        "cash"  => "Cash",
        "bank"  => "Bank transfer",
        "bkash" => "bKash",
        "nagad" => "Nagad",
        _       => "Other",
    };
}
