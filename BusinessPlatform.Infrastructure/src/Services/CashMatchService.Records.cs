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

    /// <summary>One journal entry as it touched the drawer's ledger account that day; Net is
    /// debit minus credit on that account, so money in is positive.</summary>
    private sealed record Entry(Guid Id, DateOnly Date, DateTimeOffset? At, string Number, string? Memo,
        AllocationTargetType? SrcType, Guid? SrcId, bool IsReversal, Guid CreatedBy, decimal Net);

    /// <summary>The "why" of an entry: its document number, party, detail and source document.</summary>
    private sealed record Facts(string Number, string? Party, string? Detail, string? DocType, Guid? DocId);

    /// <summary>Who holds a drawer: a user (per-user drawers) or a van warehouse, and a name.</summary>
    private sealed record Holder(Guid? UserId, Guid? WarehouseId, string? Name);
}
