using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Public;

/// The counter completes an order: a full payment that settles it or a
/// partial payment that leaves a tracked balance, optionally with a due
/// date. WarehouseId identifies the branch whose counter fulfilled the
/// order (null for callers without a warehouse).
public sealed record DeliverStorefrontOrder(
    Guid? WarehouseId,
    bool ReceiveFull,
    decimal Received,
    Guid? FinancialAccountId,
    PaymentMethod Method,
    // Loyalty coins the customer spends on this order; 0 means no
    // redemption.
    decimal RewardRedeemed,
    // Promised balance clearance date for a partial payment.
    DateOnly? DueDate,
    string? Notes,
    bool ConfirmOverCreditLimit = false);
