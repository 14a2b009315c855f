using BusinessPlatform.Application.Sales;

namespace BusinessPlatform.Application.Jobs;

/// <summary>Generate the bill invoice for a job from its Spent lines (the Spent→Billed gesture).</summary>
public sealed record CreateJobBill(
    DateOnly Date,
    IReadOnlyList<JobBillLine> Lines,
    IReadOnlyList<SalesPaymentInput>? Payments = null,
    decimal? TaxRate = null,
    DateOnly? DueDate = null,
    string? Notes = null,
    Guid? ClientRef = null);
