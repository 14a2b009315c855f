namespace BusinessPlatform.Domain.Inventory;

// A serial unit's lifecycle. Written off / returned / sold leave the
// product's live stock count. In-transit units (a transfer dispatch) still
// count as stock — the stock source may include InTransit units.
public enum SerialStatus
{
    InStock = 0,
    Sold = 1,
    WrittenOff = 2,
    ReturnedToSupplier = 3,
    /// <summary>
    /// InTransit units still count as live stock, unlike Sold, WrittenOff and ReturnedToSupplier.
    /// </summary>
    InTransit = 4
}
