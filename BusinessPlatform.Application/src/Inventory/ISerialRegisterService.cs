using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Inventory;

/// <summary>Rows of the product-wide serial register:
/// lines with a serial number set; pure read.</summary>
public interface ISerialRegisterService
{
    /// <summary>
    /// One paged listing and nothing else; the register exposes no write path.
    /// </summary>
    Task<PagedResult<SerialRegisterRow>> ListAsync(PageRequest page, CancellationToken ct);
}
