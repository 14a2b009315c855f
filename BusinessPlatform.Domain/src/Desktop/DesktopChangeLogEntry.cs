/*
 * Holds a plain row naming a changed or deleted table row for a business, ordered by a transaction
 * id.
 */
namespace BusinessPlatform.Domain.Desktop;

public class DesktopChangeLogEntry
{
    public Guid BusinessId { get; set; }
    public string TableName { get; set; } = default!;
    public Guid RowId { get; set; }
    public bool Deleted { get; set; }
    public long TxId { get; set; }
}
