namespace BusinessPlatform.Application.Courier;

/// <summary>Body for convert-buyers.</summary>
public sealed record ConvertBuyersRequest(IReadOnlyList<string>? Phones);

/// <summary>Result of a buyer conversion: created, skipped and already existing counts.</summary>
public sealed record ConvertBuyersResult(int Created, int Skipped, int AlreadyExists);
