using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Courier;

/// <summary>
/// One paged slice for Delivery.razor — <c>Page</c> is the table rows,
/// <c>Summary</c> the 4 tiles.
/// </summary>
public sealed record DeliveryPageDto(
    PagedResult<DeliveryRowDto> Page,
    DeliverySummaryDto Summary);
