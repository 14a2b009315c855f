using System;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

// Platform-admin business row for the Businesses page. One row per
// Business, with owner details, subscription state and activity totals.
public sealed record PlatformBusinessRowDto(
    Guid BusinessId,
    string Name,
    BusinessType Type,
    bool IsActive,
    Guid OwnerUserId,
    string OwnerEmail,
    string OwnerName,
    SubscriptionStatus? SubscriptionStatus,
    string PlanName,
    int Products,
    int Services,
    int Parties,
    int Customers,
    int SalesDocs,
    decimal SalesValue,
    int SalesDocs90d,
    decimal SalesValue90d,
    int PurchaseDocs,
    decimal PurchaseValue,
    int Members,
    int Employees,
    DateOnly? LastSaleOn,
    DateTimeOffset CreatedAtUtc,
    string SizeBucket,
    string City,
    string OwnerPhone,
    DateTimeOffset? SubscriptionEndsAtUtc = null,
    AdminLifetimeDto? Lifetime = null,
    DateTimeOffset? OwnerLastActiveAtUtc = null);

// Filter/sort for the Businesses page.
public sealed record PlatformBusinessFilter(
    string? Search,
    BusinessType? Type,
    string? Size,
    string? Sort,
    bool Demo = false);
