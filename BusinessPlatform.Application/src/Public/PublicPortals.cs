/*
 * Declares immutable positional records for a due balance, store variant pricing and stock, and
 * warranty items, which PublicWarrantyResult wraps as a read-only list.
 */
namespace BusinessPlatform.Application.Public;

public sealed record PublicDueResult(bool Found, string MaskedName, decimal Balance, DateOnly? LastPaymentDate);

public sealed record PublicWarrantyItem(string ProductName, string Serial, DateOnly SoldOn, DateOnly? EndDate, bool Lifetime, bool Active, string InvoiceNumber);

public sealed record PublicWarrantyResult(IReadOnlyList<PublicWarrantyItem> Items);

/// <summary>
/// SecondaryPrice has a null default, so callers can leave it out and pass six arguments.
/// </summary>
public sealed record PublicStoreVariant(Guid Id, string Name, decimal Price, decimal? Mrp, bool InStock, decimal StockQty, decimal? SecondaryPrice = null);
