namespace BusinessPlatform.Application.Tenancy;

/// <summary>A business the caller owns.</summary>
public sealed record OwnedBusiness(Guid Id, string Name, Guid OwnerUserId);
