namespace BusinessPlatform.Application.Courier;

/// <summary>
/// Query for Delivery.razor.
/// </summary>
public sealed record DeliveryQuery(
    string? Tab = null,
    string? Provider = null,
    string? Search = null,
    DateOnly? From = null,
    DateOnly? To = null,
    int Page = 1,
    int PageSize = 25);
