using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Capital;

/// <summary>One owner-equity line ("money put in" / "money taken out"), ready to show and change. 'IsTopUp'
/// recognises a "Top up cash" line by its note.</summary>
public sealed record OwnerEquityDto(Guid Id, string Number, OwnerEquityDirection Direction, DateOnly Date,
    decimal Amount, Guid FinancialAccountId, string AccountName, string? Note,
    bool IsCancelled = false, string? CancelReason = null)
{
    /// <summary>True for a "Top up cash" line — recognised by its note.</summary>
    public bool IsTopUp => OwnerTopUps.Is(Note);
}

/// <summary>The note prefix of a "Top up cash" line, and the one way to recognise one of these lines afterwards —
/// match the prefix, never build the sentence again, so the wording lives in exactly one place.</summary>
public static class OwnerTopUps
{
    /// <summary>
    /// Recognising a top-up is an exact, case-sensitive prefix match that includes the dash and the
    /// trailing space. Changing this text means notes already saved with the old wording stop
    /// counting as top-ups. A null note is never a top-up.
    /// </summary>
    public const string Prefix = "Owner top-up — ";

    /// <summary>Whether an owner-equity note is one of "Top up cash"'s own lines.</summary>
    public static bool Is(string? note) => note is not null && note.StartsWith(Prefix, StringComparison.Ordinal);
}
