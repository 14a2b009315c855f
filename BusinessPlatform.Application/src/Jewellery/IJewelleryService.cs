using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;

namespace BusinessPlatform.Application.Jewellery;

/// <summary>The gold counter: today's rates, the master rate board, serial
/// register, pricing sheet and the sell flow. All of it sits on top of the
/// generic inventory/sales engine — a gold bill posts one SalesInvoice.</summary>
public interface IJewelleryService
{
    /// <summary>The latest rates on or before <paramref name="date"/>;
    /// <see cref="GoldRatesDto.Found"/> is false with zero rates when none
    /// exist (owner-managed, no official feed — there is nothing to fetch).</summary>
    Task<Result<GoldRatesDto>> RatesAsync(DateOnly? date, CancellationToken ct);

    /// <summary>Set a per-denomination rate for a date. Owner/Manager. This is
    /// the master board; the counter edits a per-bill override elsewhere.</summary>
    Task<Result<GoldRatesDto>> SetRateAsync(SetGoldRate input, CancellationToken ct);

    /// <summary>The shop's gold products, optionally filtered by name.</summary>
    Task<Result<IReadOnlyList<GoldProductDto>>> ProductsAsync(string? search, CancellationToken ct);

    /// <summary>Link an active product as gold and set its rule. Owner/Manager.</summary>
    Task<Result<GoldProductDto>> SetProductAsync(Guid productId, SetGoldProduct input, CancellationToken ct);

    /// <summary>Pieces of a gold product, in-stock only by default.</summary>
    Task<Result<IReadOnlyList<PieceDto>>> PiecesAsync(Guid productId, bool inStockOnly, CancellationToken ct);

    /// <summary>Look one piece up by serial — scan-fast path.</summary>
    Task<Result<PieceDto>> FindPieceAsync(string serial, CancellationToken ct);

    /// <summary>Set a serial's optional weight, display name or code. Owner/Manager.</summary>
    Task<Result<PieceDto>> SetPieceAsync(Guid serialId, SetPiece input, CancellationToken ct);

    /// <summary>The live price of one piece. Read-only; posts nothing.</summary>
    Task<Result<GoldPrice>> QuoteAsync(GoldQuoteInput input, CancellationToken ct);

    /// <summary>Value exchangeable (old) gold as a -ve itemized component the
    /// UI splices into the till list. Read-only; posts nothing.</summary>
    Task<Result<OldGoldQuote>> QuoteOldGoldAsync(IReadOnlyList<OldGoldInput> input, CancellationToken ct);

    /// <summary>Ring up a gold bill: validates each line and piece, then
    /// posts ONE ordinary SalesInvoice. Race-safe and idempotent.</summary>
    Task<Result<JewelleryBillResult>> SellAsync(JewelleryBillInput input, CancellationToken ct);

    /// <summary>Cancel a same-day gold bill (owner/manager): marks the
    /// invoice 'Cancelled' (printable stamp).</summary>
    Task<Result> CancelBillAsync(Guid invoiceId, CancelDocument input, CancellationToken ct);

    /// <summary>Shift totals and expected cash for the gold bills in a date
    /// range. Read-only.</summary>
    Task<Result<JewelleryDayReport>> ReportAsync(DateOnly from, DateOnly to, CancellationToken ct);
}
