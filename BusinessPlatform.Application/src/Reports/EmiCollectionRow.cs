namespace BusinessPlatform.Application.Reports;

/// <summary>A received instalment, for the collection column.</summary>
public sealed record EmiCollectionRow(DateOnly Date, string? PaymentNumber, string? Party, string? InvoiceNumber,
    decimal Amount);
