using System;
using System.Collections.Generic;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Public;

/// <summary>
/// Public-safe social-proof counters and a short feed of the most recent business signups.
/// Carries no shop names / slugs / contacts, so only aggregate-shape data is exposed.
/// </summary>
public sealed record RecentSignupsDto(
    int ShopsLast30Days,
    IReadOnlyList<RecentSignupDto> Items,
    IReadOnlyList<PlaceShopsDto>? Places = null,
    IReadOnlyList<TradeShopsDto>? Trades = null);

/// <summary>A live shop count for one trade type.</summary>
public sealed record TradeShopsDto(BusinessType Type, int Shops);

/// <summary>A live shop count for one location.</summary>
public sealed record PlaceShopsDto(string Place, int Shops);

/// <summary>One signup as it appears in the live feed.</summary>
public sealed record RecentSignupDto(string? FirstName, string Place, BusinessType Type, DateTimeOffset CreatedAtUtc);
