namespace BusinessPlatform.Application.Reports;

/// <summary>Order count + value for one online-store status.</summary>
public sealed record OnlineStoreStatusRow(int Status, int Orders, decimal Value);

/// <summary>Qty + value + order count for one product within the online-store report window.</summary>
public sealed record OnlineStoreProductRow(Guid ProductId, string Product, decimal Qty, decimal Value, int Orders);

/// <summary>One day's order count + value.</summary>
public sealed record OnlineStoreDayRow(DateOnly Date, int Orders, decimal Value);
