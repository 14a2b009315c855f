using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Which status an appointment may move between.
/// <para>An appointment moves forward only: Scheduled > Confirmed > In progress > Ready.
/// The last change is automatic - finishing the checkout completes it.</para>
/// <para>No-show and cancelled stay aside: they may start from any open state and be put
/// back into Scheduled, so it is one more step to walk either way.</para></summary>
public static class AppointmentTransitions
{
    private const string Backwards = "An appointment only moves forward: Scheduled, Confirmed, In progress, Ready. Cancel it to start again.";

    /// <summary>
    /// Returns null when the change is allowed, otherwise the message to show staff.
    /// </summary>
    public static string? Refusal(AppointmentStatus from, AppointmentStatus to)
    {
        // Setting the same status is a no-op and allowed, except for Completed, so a second
        // completion is refused.
        if (to == from)
            return from == AppointmentStatus.Completed ? "This appointment is already completed." : null;

        // Checked before the per-state rules, so no state can set Completed directly, not even
        // NoShow or Cancelled; only checkout completes.
        if (to == AppointmentStatus.Completed)
            return "Finish this appointment with Checkout, so it is billed.";

        // Completed is final: nothing leaves it.
        if (from == AppointmentStatus.Completed)
            return "A completed appointment cannot be changed.";

        // Open states may skip ahead, e.g. Scheduled to Ready. Cancelled to Confirmed takes two
        // steps, through Scheduled. An unlisted enum value is refused, not allowed.
        return from switch
        {
            AppointmentStatus.Scheduled => to is AppointmentStatus.Confirmed or AppointmentStatus.InProgress or AppointmentStatus.NoShow or AppointmentStatus.Cancelled
                || to is AppointmentStatus.Ready
                ? null : Backwards,

            AppointmentStatus.Confirmed => to is AppointmentStatus.InProgress or AppointmentStatus.NoShow or AppointmentStatus.Cancelled
                || to is AppointmentStatus.Ready
                ? null : Backwards,

            AppointmentStatus.InProgress => to is AppointmentStatus.NoShow or AppointmentStatus.Cancelled
                || to is AppointmentStatus.Ready
                ? null : Backwards,

            AppointmentStatus.Ready => to is AppointmentStatus.NoShow or AppointmentStatus.Cancelled
                || to is AppointmentStatus.InProgress
                ? null : Backwards,

            AppointmentStatus.NoShow or AppointmentStatus.Cancelled =>
                to == AppointmentStatus.Scheduled ? null : "Re-open a cancelled appointment as Scheduled first.",

            _ => "Unknown appointment status.",
        };
    }
}
