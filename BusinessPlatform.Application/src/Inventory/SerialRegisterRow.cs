/*
 * Holds one row of a serial register: a serial's product, status and warehouse, plus optional
 * purchase, sale and warranty details.
 */
using BusinessPlatform.Domain.Inventory;
namespace BusinessPlatform.Application.Inventory;
/// <summary>
/// The second serial and both label fields default to null when omitted.
/// </summary>
public sealed record SerialRegisterRow(
    string Serial, Guid ProductId, string ProductName, string? VariantName,
    SerialStatus Status, string WarehouseName, DateOnly ReceivedOn,
    Guid? PurchaseId, string? PurchaseNumber, string? SupplierName,
    Guid? InvoiceId, string? InvoiceNumber, DateOnly? SoldOn,
    string? CustomerName, string? CustomerPhone, DateOnly? WarrantyEndsOn, bool WarrantyLifetime,
    string? Serial2 = null, string? SerialLabel = null, string? Serial2Label = null);
