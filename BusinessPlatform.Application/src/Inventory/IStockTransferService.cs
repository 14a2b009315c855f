using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Inventory;

/// <summary>Inter-branch transfers: dispatch stock to another
/// warehouse, and receive it there possibly short or damaged.</summary>
public interface IStockTransferService
{
    /// <summary>
    /// Paged list of transfers; per-line received and deficit figures come only from GetAsync.
    /// </summary>
    Task<PagedResult<TransferListItem>> ListAsync(PageRequest page, CancellationToken ct);

    /// <summary>Dispatch stock to another warehouse. Atomic: stock leaves
    /// the source and the transfer is recorded together, and can never go
    /// negative. Needs inventory access in both warehouses.</summary>
    Task<Result<TransferDto>> CreateAsync(CreateTransfer input, CancellationToken ct);

    /// <summary>One transfer with each line's received/deficit figures,
    /// for the receiving-branch book view and the receive form.</summary>
    Task<Result<TransferDetailDto>> GetAsync(Guid id, CancellationToken ct);

    /// <summary>Book the arrival at the destination warehouse. Atomic;
    /// only the first receipt plus exactly one deficit entry per affected line
    /// go in — repeats are refused. Destination warehouse users only.</summary>
    Task<Result<TransferDetailDto>> ReceiveAsync(Guid id, ReceiveTransfer input, CancellationToken ct);

    /// <summary>Cancel a dispatch that was sent by mistake (owner/manager;
    /// destination warehouse or head office). The source case reverses the
    /// dispatch to the exact layers it left. The destination case is refused
    /// once anything is booked there, and refuses if the goods have since
    /// left the destination — undo later movements first. Recorded as its
    /// own bill id; the original stays open for printing.</summary>
    Task<Result<TransferDetailDto>> CancelAsync(Guid id, string note, CancellationToken ct);

    /// <summary>Transfers dispatched toward the caller's warehouse that still
    /// have stock waiting to be received — the receiving branch's nav badge
    /// (shortfalls' twin, no labour). 0 for a warehouse-less caller.</summary>
    Task<int> IncomingCountAsync(CancellationToken ct);
}
