using BusinessPlatform.Application.Common;
namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The rules of an hourly slot, once, because three flows would otherwise agree by luck.
/// </summary>
public static class BookingSlot
{
    /// <summary>
    /// A slot is a start and an end on the stored row; a pair, or nothing at all.
    /// </summary>
    public static bool IsSlot(TimeOnly? from, TimeOnly? to)
        => from is not null && to is not null;

    /// <summary>
    /// Seconds are dropped here; Validate and ValidateDeparture refuse a time with seconds before
    /// this is used.
    /// </summary>
    public static int StartMinute(TimeOnly t) => t.Hour * 60 + t.Minute;

    /// <summary>
    /// Midnight at the end of the day counts as the end of the day, so "16:00 to 24:00"
    /// is a slot and two that touch at the boundary do not overlap. Minutes, never ticks,
    /// so this cannot wrap at midnight the way TimeOnly arithmetic does.
    /// </summary>
    public static int EndMinute(TimeOnly t)
        => t == TimeOnly.MinValue ? 24 * 60 : t.Hour * 60 + t.Minute;

    /// <summary>
    /// Two half-open intervals that share a point do not overlap: 16:00 to 17:00 and
    /// 17:00 to 18:00 sit next to each other.
    /// </summary>
    public static bool Overlaps(TimeOnly aFrom, TimeOnly aTo, TimeOnly bFrom, TimeOnly bTo)
        => StartMinute(aFrom) < EndMinute(bTo) && StartMinute(bFrom) < EndMinute(aTo);

    /// <summary>
    /// What a slot must be before it is stored.
    /// </summary>
    /// <remarks>A whole day's booking has no times and passes unchecked.</remarks>
    public static string? Validate(
        DateOnly checkIn, DateOnly? checkOut, TimeOnly? from, TimeOnly? to)
    {
        // Neither time means a whole-day booking; only one of the two is refused.
        if (from is null && to is null) return null;
        if (from is null || to is null)
            return "Give both the start and the end time of the slot.";

        // An end at midnight already reads as 24:00, so the slot stays on its check-in day and
        // needs no next date.
        if (checkOut is { } co && co != checkIn)
            return "An hourly slot is on one day. Book a slot after midnight on the next date.";
        // With end 00:00 read as 1440, a start of 00:00 and end of 00:00 is a whole day, while
        // 10:00 to 10:00 is refused.
        if (EndMinute(to.Value) <= StartMinute(from.Value))
            return "The slot must end after it starts.";

        // Quarter hours keep Hours exact: 09:15 to 10:00 is 45 minutes, or 0.75 hours.
        if (from.Value.Second != 0 || to.Value.Second != 0
            || from.Value.Minute % 15 != 0 || to.Value.Minute % 15 != 0)
            return "Slots start and end on the quarter hour (:00, :15, :30, :45).";

        return null;
    }

    /// <summary>
    /// Whether a departure's times and seat count may be stored.
    /// </summary>
    /// <remarks>
    /// A departure is one day's trip, so it has no other check-out date; and, unlike a slot,
    /// its end is optional and only used to refuse a trip that ends before it starts.
    /// </remarks>
    public static string? ValidateDeparture(
        DateOnly checkIn, DateOnly? checkOut, TimeOnly? start, TimeOnly? end, decimal seats)
    {
        if (start is null) return "A departure needs its start time.";
        if (checkOut is { } co && co != checkIn) return "A departure is on one day.";

        // A departure may start at any minute, unlike a slot, which is held to the quarter hour.
        if (start.Value.Second != 0 || end is { Second: not 0 })
            return "Give the time to the minute.";

        if (end is { } endTime && EndMinute(endTime) <= StartMinute(start.Value))
            return "The trip must end after it starts.";

        // A seat count such as 2.5 is refused; a count of zero or below passes this check.
        if (seats != decimal.Truncate(seats)) return "Seats must be a whole number.";

        return null;
    }

    /// <summary>The slot's length, in hours: a quarter hour is 0.25, not 0.</summary>
    public static decimal Hours(TimeOnly from, TimeOnly to)
        => (EndMinute(to) - StartMinute(from)) / 60m;
}

/// <summary>
/// The seat numbers of a boat, read out of what the operator typed.
/// </summary>
/// <remarks>
/// They live in one string, so what is kept here is decided here and nowhere else. A seat
/// can hold one person, so there are no two of a number and the count is the booked seats.
/// </remarks>
public static class SeatList
{
    /// <summary>
    /// Counted on the stored form, after entries are trimmed and joined with ", ".
    /// </summary>
    public const int MaxLength = 200;

    /// <summary>
    /// The seats as typed, in the order they were given. Comes out empty when nothing
    /// applies, which is not an error: a boat with no seat map is booked by count.
    /// </summary>
    public static List<string> Split(string? raw)
        => (raw ?? "")
           .Split([',', ';', '،'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
           .ToList();

    /// <summary>What the booking is allowed to carry, or what is wrong with what it carries.</summary>
    /// <remarks>
    /// Not on a resource that is not shared (<c>shared == false</c>): seats are not counted
    /// there.
    /// </remarks>
    public static Result<string?> For(bool shared, string? raw, decimal units)
    {
        // Commas, semicolons and the Arabic comma all separate seats; blank entries are dropped,
        // so ", ," is no seats.
        var seats = Split(raw);
        // Blank seats are accepted before the shared check, so a private resource may still be
        // booked with no seat numbers.
        if (seats.Count == 0) return Result.Success<string?>(null);
        if (!shared)
            return Error.Validation("Seat numbers are only for a bus or launch trip with several seats.");

        // One number sold twice is refused.
        if (seats.Distinct(StringComparer.OrdinalIgnoreCase).Count() != seats.Count)
            return Error.Validation("A seat number is written twice.");

        // One number per booked seat, no more and no fewer.
        if (seats.Count != units)
            return Error.Validation(
                $"Give {units:0.##} seat numbers for {units:0.##} seats, or leave them blank.");

        var joined = string.Join(", ", seats);
        if (joined.Length > MaxLength)
            return Error.Validation($"The seat numbers are too long (at most {MaxLength} characters).");

        return Result.Success<string?>(joined);
    }
}
