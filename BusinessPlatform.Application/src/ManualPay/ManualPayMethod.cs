namespace BusinessPlatform.Application.ManualPay;

/// <summary>
/// One manual-payment method an owner configures for their shop — a bKash
/// personal number, a bank account, a Bangla QR code.
///
/// Pure: this is the shape of the <c>ManualPayMethods</c> setting, validated by
/// <see cref="ManualPayRules"/>.
/// </summary>
public sealed record ManualPayMethod(
    /// <summary>Stable machine key the storefront tags request <c>notes</c> with.</summary>
    string Id,
    ManualPayKind Kind,
    /// <summary>"bkash", "nagad", "rocket", "banglaqr" — drives the buyer icon.</summary>
    string Provider,
    string Label,
    string? LabelBn,
    /// <summary>
    /// "personal" | "agent" | "merchant" for wallets; "current" | "savings" |
    /// "other" for banks. Drives the buyer-visible badge.
    /// </summary>
    string AccountType,
    /// <summary>Wallet number (digits only, no spaces) or bank account number.</summary>
    string AccountNumber,
    string? AccountName = null,
    string? BankName = null,
    string? BranchName = null,
    string? RoutingNumber = null,
    /// <summary>Absolute https URL or site-relative path — Bangla QR / bank cheque image.</summary>
    string? QrImageUrl = null,
    /// <summary>Absolute https URL or site-relative path — provider logo.</summary>
    string? LogoUrl = null,
    string? Instructions = null,
    string? InstructionsBn = null,
    /// <summary>
    /// What we ask the buyer to quote back: "TrxID" for a wallet, "Reference"
    /// for a bank.
    /// </summary>
    string? ReferenceLabel = null,
    bool Enabled = true,
    int SortOrder = 0);
