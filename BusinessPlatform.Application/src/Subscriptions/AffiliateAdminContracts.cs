/*
 * Payout request input, optionally flagged paid with a TrxId, and settle input carrying TrxId and
 * Reason.
 */
namespace BusinessPlatform.Application.Subscriptions;

public sealed record RequestPayoutInput(decimal Amount, string? Note, bool MarkPaid = false, string? TrxId = null);

/// <summary><paramref name="Reason"/> is required.</summary>
public sealed record SettlePayoutInput(string TrxId, string? Note, string Reason);
