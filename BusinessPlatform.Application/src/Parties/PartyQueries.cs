namespace BusinessPlatform.Application.Parties;

/// <summary>One delinquent party as the collector sees it — enough to call and
/// record what was agreed, never settlement arithmetic. Amounts are commercial
/// balances; promise/due/payment/sale dates are plain facts. AddressLine is a
/// single printable address line.</summary>
public sealed record CollectionRow(
    Guid PartyId, string Name, string? Phone, string AddressLine,
    decimal Balance, DateOnly? PromiseDate, DateOnly? OldestDueDate,
    DateOnly? LastPaymentDate, DateOnly? LastSaleDate, string? Note);

/// <summary>
/// One party's position in one returnable container product. Quantities are decimal, matching other
/// quantities in these rows. Held is reported alongside Delivered and Returned, and Party may be
/// null when the party name is not resolved.
/// </summary>
public sealed record ContainerHoldingRow(
    Guid PartyId, string? Party, string? Phone,
    Guid ContainerProductId, string Container,
    decimal Delivered, decimal Returned, decimal Held);
