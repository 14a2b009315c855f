using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Public;

/// <summary>A receipt/bill's public link token ("one link frame") — the SAME stateless, sale/purchase-scoped
/// signed token the order page uses, whose public resolver reads the csrf page's already-public
/// <c>Module81InvoicePublic</c> projection. An alternate reading of that token when no order exists for the same id — neither is
/// a weaker check than the other.</summary>
public interface IInvoiceLinkSource
{
    /// <summary>Mints the token for a sale, or the synthetic <c>purchase:{id}</c> marker for a purchase; <c>null</c>
    /// when this isn't (any more) a usable sale/purchase lineage — the same anonymity gate the order page gets for free via its
    /// unguessable per-order GUID.</summary>
    Task<string?> TokenForAsync(Guid invoiceId, CancellationToken ct);
}
