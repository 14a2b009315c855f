/*
 * Records carry courier account data in and out of the application layer. Both the account view
 * and the save request write Provider as its enum name in JSON. The view reports a HasKeys flag
 * where the save request carries credential strings.
 */
using BusinessPlatform.Domain.Courier;
using System.Text.Json.Serialization;

namespace BusinessPlatform.Application.Courier;

// Single-tenant DTOs — no tenant id.

public sealed record CourierAccountDto(
    Guid Id, [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierProvider Provider, bool IsEnabled, bool IsDefault, bool HasKeys, bool Sandbox,
    int? PathaoStoreId, string? RedxPickupStoreId,
    string WebhookPath, string WebhookToken, decimal? Balance, DateTimeOffset? BalanceAtUtc,
    string? RedxPortalPhone = null);

/// <summary>
/// Fields left out of a request default to enabled, not default, not sandbox, with every credential
/// null.
/// </summary>
public sealed record SaveCourierAccount(
    [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierProvider Provider, bool IsEnabled = true, bool IsDefault = false, bool Sandbox = false,
    string? ApiKey = null, string? SecretKey = null, string? ClientId = null, string? ClientSecret = null,
    string? Username = null, string? Password = null, int? PathaoStoreId = null, string? AccessToken = null,
    string? RedxPickupStoreId = null, string? RedxPortalPhone = null, string? RedxPortalPassword = null);

/// <summary>
/// Ok, Message and Balance are filled in by whatever code runs the account test.
/// </summary>
public sealed record CourierTestResult(bool Ok, string? Message, decimal? Balance);
