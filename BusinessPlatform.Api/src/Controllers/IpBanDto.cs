namespace BusinessPlatform.Api.Controllers;

/// <summary>One IP ban as the platform admin screen lists it; Active is false once it has expired.</summary>
public sealed record IpBanDto(Guid Id, string Cidr, string Reason, DateTimeOffset CreatedAtUtc, DateTimeOffset? ExpiresAtUtc, bool Active);

/// <summary>A ban to add: an address or CIDR range, why, and for how many days (none = no expiry).</summary>
public sealed record CreateIpBanInput(string Cidr, string Reason, int? Days);
