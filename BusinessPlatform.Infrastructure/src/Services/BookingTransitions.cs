using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Where a lease is allowed to move to, and why not.
/// </summary>
/// <remarks>
/// A lease moves forward and is then finished: Reserved, Confirmed, Checked in, Checked
/// out, with Cancelled as a way out of the first three. Checked out is the terminal state
/// and is only reached through Checkout, so it is billed. A cancelled lease goes back to
/// Reserved before it can move on.
/// </remarks>
public static class BookingTransitions
{
    private const string Backwards =
        "A booking only moves forward: Reserved, Confirmed, Checked in. Cancel it to start again.";

    /// <summary>
    /// Null when the move is allowed; otherwise the plain sentence the staff member gets
    /// back.
    /// </summary>
    public static string? Refusal(BookingStatus from, BookingStatus to)
    {
        // Checked out is refused even as a repeat, so the terminal state is never set twice.
        if (to == from)
        {
            // A second click keeps behaviour stable: the same status again is nothing to flip,
            // but a finished lease is not allowed to be finished again.
            return from == BookingStatus.CheckedOut ? "This booking is already checked out." : null;
        }

        // This comes before the per-status rules, so no status reaches Checked out here; only
        // Checkout gets there.
        if (to == BookingStatus.CheckedOut)
            return "Finish this booking with Checkout, so it is billed.";

        // Checked out has no way on, not even to Cancelled or Reserved.
        if (from == BookingStatus.CheckedOut)
            return "A checked-out booking cannot be changed.";

        // NoShow is allowed wherever Cancelled is and reopens the same way; any status not listed
        // is refused rather than let through.
        return from switch
        {
            BookingStatus.Reserved =>
                to is BookingStatus.Confirmed or BookingStatus.CheckedIn or BookingStatus.Cancelled or BookingStatus.NoShow ? null : Backwards,
            BookingStatus.Confirmed =>
                to is BookingStatus.CheckedIn or BookingStatus.Cancelled or BookingStatus.NoShow ? null : Backwards,
            BookingStatus.CheckedIn =>
                to is BookingStatus.Cancelled or BookingStatus.NoShow ? null : Backwards,
            BookingStatus.Cancelled or BookingStatus.NoShow =>
                to == BookingStatus.Reserved ? null : "Re-open a cancelled booking as Reserved first.",
            _ => "Unknown booking status.",
        };
    }
}
