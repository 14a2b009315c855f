namespace BusinessPlatform.Application.Hardware;

/// <summary>Отгрузка заявки на железо клиенту. Серийники (если скан) — складу; обязательны по каждой единице.</summary>
public sealed record ShipHardwareOrderInput(
    string? Note,
    decimal? ShippingCost = null,
    Dictionary<Guid, List<string>>? Serials = null);

/// <summary>Проставить клиенту стоимость доставки (сумма, которую он оплачивает за доставку).</summary>
public sealed record SetHardwareShippingCostInput(decimal ShippingCost);
