namespace BusinessPlatform.Application.Subscriptions;

/// <summary>Doanh thu một tháng (trong khoảng chọn) — cho biểu đồ.</summary>
public sealed record RevenuePointDto(int Year, int Month, decimal Amount, int Count, decimal Discount = 0, decimal Commission = 0);

/// <summary>Sức khoẻ 1 hệ thành phần tháp công nghệ.</summary>
public sealed record ServiceHealthDto(string Key, string Name, string Status /* Healthy|Degraded|Down */, string Detail, long LatencyMs);

/// <summary>Sức khoẻ tổng thể + chi tiết từng dịch vụ.</summary>
public sealed record PlatformHealthDto(string Status /* Healthy|Degraded */, DateTimeOffset CheckedAtUtc, IReadOnlyList<ServiceHealthDto> Services);
