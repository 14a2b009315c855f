using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class CashMatchService : ICashMatchService
{
    /// <summary>
    /// One ledger day as read for a drawer: the balance before the day
    /// and the day's entries.
    /// </summary>
    private sealed record DayRead(decimal Opening, IReadOnlyList<Entry> Entries);

    /// <summary>
    /// What the money ledger says about a payment number: the payment,
    /// its direction, its party (when it names exactly one) and a note.
    /// </summary>
    private sealed record PayFact(string Number, Guid Id, PaymentDirection Direction,
        Guid? PartyId, string? Note);
}
