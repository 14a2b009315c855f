/*
 * Plain data records for job work: a summary row per client, the fields for printing a job bill,
 * and each reimbursable line on that bill.
 */
using BusinessPlatform.Domain;

namespace BusinessPlatform.Application.Jobs;

public sealed record JobClientRow(Guid PartyId, string PartyName, int Jobs, decimal Spent, decimal SpentNotBilled, decimal Billed, decimal Balance);

/// <summary>Everything needed to print a job bill.</summary>
public sealed record JobBillInfoDto(
    Guid JobId, string? JobNumber, string? JobTitle, string? LcNo, string? BlNo, string? BillOfEntryNo,
    string? ContainerNos, string? Port, string? GoodsDescription,
    decimal ReimbursableTotal, IReadOnlyList<JobReimbursableDto> Reimbursables);

/// <summary>
/// One reimbursable entry on a bill; VoucherNo is its only text field that cannot be null.
/// </summary>
public sealed record JobReimbursableDto(DateOnly Date, string? Head, string VoucherNo, string? Number, decimal Amount);
