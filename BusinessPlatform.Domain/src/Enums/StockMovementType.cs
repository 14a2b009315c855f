/*
 * Kinds of stock movement; undoing production has its own members. Values are implicit, so
 * inserting a member renumbers every later one.
 */
namespace BusinessPlatform.Domain.Enums;

public enum StockMovementType
{
    OpeningStock,
    Purchase,
    PurchaseReturn,
    Sale,
    SaleReturn,
    TransferOut,
    TransferIn,
    AdjustmentIn,
    AdjustmentOut,
    Revaluation,
    ShortfallSettle,
    ProductionUsed,
    ProductionMade,
    ProductionUsedUndone,
    ProductionMadeUndone
}
