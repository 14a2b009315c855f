/*
 * Holds the checks and error messages for an owner's top-up on a voucher. Validate tests the
 * amount first and the paying account second, and returns the first failure or null when both
 * pass. The remaining members are ready-made errors for a caller to return when the chosen account
 * is the problem. Nothing is stored, so each call stands alone.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The rules and messages for the owner's top-up leg of a voucher.
/// </summary>
internal static class OwnerTopUpGuard
{
    /// <summary>
    /// Expression-bodied, so every read calls Error.Validation afresh instead of sharing one stored
    /// instance.
    /// </summary>
    public static Error AmbiguousAccount => Error.Validation(
        "\u09ac\u09bf\u09b2\u099f\u09bf \u098f\u0995\u09be\u09a7\u09bf\u0995 \u0995\u09cd\u09af\u09be\u09b6/\u09ac\u09bf\u0995\u09be\u09b6 \u0985\u09cd\u09af\u09be\u0995\u09be\u0989\u09a8\u09cd\u099f \u09a5\u09c7\u0995\u09c7 \u09aa\u09b0\u09bf\u09b6\u09cb\u09a7 \u09b9\u09af\u09bc\u09c7\u099b\u09c7 \u2014 \u09ae\u09be\u09b2\u09bf\u0995\u09c7\u09b0 \u099f\u09be\u0995\u09be \u0995\u09cb\u09a8 \u0985\u09cd\u09af\u09be\u0995\u09be\u0989\u09a8\u09cd\u099f\u09c7 \u09af\u09cb\u0997 \u09b9\u09ac\u09c7 \u09a4\u09be \u09a8\u09bf\u09b0\u09cd\u09ac\u09be\u099a\u09a8 \u0995\u09b0\u09c1\u09a8\u0964 The bill was paid from more than one Cash/wallet account \u2014 pick which one the owner's money goes to."
        );

    public static Error NotAPayingLeg => Error.Validation(
        "\u09ae\u09be\u09b2\u09bf\u0995\u09c7\u09b0 \u099f\u09be\u0995\u09be \u09af\u09be\u09ac\u09c7 \u098f\u09ae\u09a8 \u098f\u0995\u099f\u09bf \u0995\u09cd\u09af\u09be\u09b6/\u09ac\u09bf\u0995\u09be\u09b6 \u0985\u09cd\u09af\u09be\u0995\u09be\u0989\u09a8\u09cd\u099f \u09a8\u09bf\u09b0\u09cd\u09ac\u09be\u099a\u09a8 \u0995\u09b0\u09c1\u09a8 \u2014 \u098f\u0987 \u09ac\u09bf\u09b2 \u09af\u09c7 \u0985\u09cd\u09af\u09be\u0995\u09be\u0989\u09a8\u09cd\u099f \u09a5\u09c7\u0995\u09c7 \u09aa\u09b0\u09bf\u09b6\u09cb\u09a7 \u09b9\u09af\u09bc\u09c7\u099b\u09c7 \u09a4\u09be\u09b0 \u09ac\u09be\u0987\u09b0\u09c7\u09b0 \u09ac\u09be\u0995\u09cd\u09b8\u09c7 \u09a8\u09af\u09bc\u0964 Pick a Cash/wallet account the bill is actually paid from \u2014 the owner's money can't go to an account no payment passes through."
        );

    /// <summary>
    /// Unlike the two properties, this needs the paying account so its name can appear in the
    /// message.
    /// </summary>
    public static Error SameAccount(FinancialAccount paidFrom)
        => Error.Validation(
            "\u09ae\u09be\u09b2\u09bf\u0995\u09c7\u09b0 \u099f\u09be\u0995\u09be \u098f\u0987 " +
            "\u09ad\u09be\u0989\u099a\u09be\u09b0\u09c7\u09b0 \u09aa\u09b0\u09bf\u09b6\u09cb\u09a7\u09c7\u09b0 \u0985\u09cd\u09af\u09be\u0995\u09be\u0989\u09a8\u09cd\u099f\u0020'" + paidFrom.Name + "'-\u098f\u0987 \u09af\u09be\u09ac\u09c7, " +
            "\u0985\u09a8\u09cd\u09af \u0985\u09cd\u09af\u09be\u0995\u09be\u0989\u09a8\u09cd\u099f\u09c7 \u09a8\u09af\u09bc\u0964 " +
            "The owner's money rides with this voucher's own account '" + paidFrom.Name + "' \u2014 one save, one account.");

    /// <summary>
    /// Returns null when the top-up may go ahead. The checks run in order, so an amount of 0 on a
    /// bank account reports the amount error, not the account one.
    /// </summary>
    public static Error? Validate(decimal amount, FinancialAccount paidFrom)
    {
        if (amount <= 0)
        {
            return Error.Validation("The owner's top-up must be a positive amount.");
        }

        // The cap is inclusive: 99,999,999 passes and 99,999,999.01 fails.
        if (amount > Max)
        {
            // The "0" format drops the decimals, so the message shows the cap as a whole number.
            return Error.Validation(
                $"The owner's top-up is at most ৳{Max:0}.");
        }

        // Only Cash and MobileWallet accounts can take a top-up. Any other account type gets this
        // error, which names the account.
        return paidFrom.Type is FinancialAccountType.Cash or FinancialAccountType.MobileWallet
            ? null
            : Error.Validation(
                $"'{paidFrom.Name}' is a bank or card account — it never runs short the way a drawer does, so it " +
                "needs no top-up. Leave the owner's top-up out for this payment.");
    }

    /// <summary>
    /// The upper bound that Validate checks against and quotes in its message.
    /// </summary>
    public const decimal Max = 99_999_999m;
}
