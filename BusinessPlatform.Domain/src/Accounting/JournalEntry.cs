/*
 * Models general-ledger entries and VAT payments. A JournalEntry owns its JournalLine rows through
 * Lines, and each line points back by JournalEntryId, so the two sides describe one link. Each
 * line names an account, an optional party and a debit and a credit amount. VatPayment stands
 * alone, with its own number, period and status.
 */
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
namespace BusinessPlatform.Domain.Accounting;
public class JournalEntry : TenantEntity
{
    public Guid? BranchId { get; set; }
    public string Number { get; set; } = default!;
    public DateOnly Date { get; set; }
    public JournalSource Source { get; set; } = JournalSource.Auto;
    /// <summary>
    /// Together with SourceDocumentId, this gives the type and id of the document behind the entry.
    /// Both are nullable, so an entry may have no source document.
    /// </summary>
    public AllocationTargetType? SourceDocumentType { get; set; }
    public Guid? SourceDocumentId { get; set; }
    public string? Memo { get; set; }
    /// <summary>
    /// Defaults to true, so a new entry counts as posted unless it is set to false.
    /// </summary>
    public bool IsPosted { get; set; } = true;
    public DateTimeOffset? PostedAtUtc { get; set; }
    public bool IsReversal { get; set; }
    public Guid? ReversesJournalEntryId { get; set; }
    public ICollection<JournalLine> Lines { get; set; } = new List<JournalLine>();
}
public class JournalLine : TenantEntity
{
    public Guid JournalEntryId { get; set; }
    public JournalEntry JournalEntry { get; set; } = default!;
    public Guid AccountId { get; set; }
    public Guid? PartyId { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string? Memo { get; set; }
    public int LineNo { get; set; }
}
public class VatPayment : TenantEntity
{
    public string Number { get; set; } = default!;
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    public DateOnly Date { get; set; }
    public decimal InputCredit { get; set; }
    public decimal Amount { get; set; }
    public Guid? FinancialAccountId { get; set; }
    public string? ChallanNo { get; set; }
    public string? Note { get; set; }
    public Guid? ClientRef { get; set; }
    /// <summary>
    /// New VAT payments start Confirmed rather than Draft.
    /// </summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Confirmed;
}
