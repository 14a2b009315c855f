using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Courier;

namespace BusinessPlatform.Application.Courier;

/// <summary>
/// Consignment dispatch, the account vault, and the live read-only views over a
/// provider's API.
/// </summary>
public interface ICourierDispatchService
{
    // ------------------------------------------------------------------ accounts

    Task<IReadOnlyList<CourierAccountDto>> ListAccountsAsync(CancellationToken ct);

    /// <summary>
    /// One method covers both create and update, chosen by the input rather than by a separate id
    /// argument.
    /// </summary>
    Task<Result<CourierAccountDto>> SaveAccountAsync(SaveCourierAccount input, CancellationToken ct);

    /// <summary>
    /// Existing shipments may refer to the account, so removal can fail through the Result.
    /// </summary>
    Task<Result> DeleteAccountAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// Probe an account's credentials against the provider.
    /// </summary>
    Task<Result<CourierTestResult>> TestAccountAsync(Guid id, CancellationToken ct);

    // ---------------------------------------------------------------- dispatch

    /// <summary>
    /// Send parcel(s) for a sales invoice.
    /// </summary>
    Task<Result<ShipmentDto>> DispatchAsync(DispatchParcelInput input, CancellationToken ct);

    /// <summary>
    /// An invoice can hold several parcels across repeated dispatches, so this returns a list.
    /// </summary>
    Task<IReadOnlyList<ShipmentDto>> ShipmentsForInvoiceAsync(Guid salesInvoiceId, CancellationToken ct);

    /// <summary>Pull the provider's current state for one shipment and advance it.</summary>
    Task<Result<ShipmentDto>> SyncAsync(Guid shipmentId, CancellationToken ct);

    // ------------------------------------------------------------- live reads

    Task<Result<FraudCheckDto>> FraudCheckAsync(string phone, CancellationToken ct);

    /// <summary>
    /// Read live from the provider, so a network or credential failure comes back as a failed
    /// Result.
    /// </summary>
    Task<Result<IReadOnlyList<RedxAreaDto>>> RedxAreasAsync(CancellationToken ct);

    /// <summary>
    /// Provider-side listing, separate from the shipments stored here.
    /// </summary>
    Task<Result<DeliveryPageDto>> DeliveriesAsync(DeliveryQuery query, CancellationToken ct);

    // -------------------------------------------------------------- webhooks

    /// <summary>
    /// Handle a provider callback, authenticated by the bearer or signature header
    /// or by the <c>?t=</c> query token. Returns the HTTP status and the response
    /// body to send back to the provider.
    /// </summary>
    Task<(int Status, IReadOnlyDictionary<string, string> Body)> HandleWebhookAsync(
        CourierProvider provider, Guid accountId,
        string? bearerOrSignature, string? queryToken, string body,
        CancellationToken ct);
}
