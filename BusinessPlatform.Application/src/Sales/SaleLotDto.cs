namespace BusinessPlatform.Application.Sales;

/// One lot of stock for a sellable unit - what the cashier picks between to override FEFO.
public sealed record SaleLotDto(
    Guid Id, string BatchNo, DateOnly ReceivedOn, DateOnly? ExpiryDate, decimal QtyBase, bool Expired, int AutoRank);
