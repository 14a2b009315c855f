/*
 * Immutable records carry quotation-conversion options and sales-channel data; every conversion
 * option has a default, so callers set only what differs, such as Received or ReceiveFull.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sales;

// Quotation convert + channel definitions.
public sealed record ConvertQuotation(
    Guid? WarehouseId = null,
    DateOnly Date = default,
    decimal Received = 0m,
    Guid? FinancialAccountId = null,
    PaymentMethod Method = PaymentMethod.Cash,
    DateOnly? DueDate = null,
    string? Notes = null,
    bool ReceiveFull = false,
    bool ConfirmOverCreditLimit = false,
    bool AcceptNewTotal = false);

/// <summary>
/// Read shape of a channel; Id and IsSystem appear here but not in the save input.
/// </summary>
public sealed record SalesChannelDto(
    Guid Id,
    string Name,
    bool IsOnline,
    int SortOrder,
    bool IsActive,
    bool IsSystem,
    string? PlatformUrl = null,
    decimal CommissionPercent = 0m);

/// <summary>
/// Defaults make a new channel active, offline and commission-free unless stated.
/// </summary>
public sealed record SaveSalesChannel(
    string Name,
    bool IsOnline = false,
    int SortOrder = 0,
    bool IsActive = true,
    string? PlatformUrl = null,
    decimal CommissionPercent = 0m);
