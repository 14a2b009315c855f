namespace BusinessPlatform.Application.Courier;

/// <summary>
/// Mirrors the 4 summary tile counts + the COD sum surfaced at the
/// top of <c>Delivery.razor</c>.
/// </summary>
public sealed record DeliverySummaryDto(
    int ToSend,
    int OnTheWay,
    int Delivered,
    int Returned,
    decimal CodOnTheWay);
