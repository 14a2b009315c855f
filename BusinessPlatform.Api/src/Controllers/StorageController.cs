/*
 * Handles the stored bag lots kept for farmers: listing and reading lots, receiving, cancelling,
 * previewing and carrying out releases, lending against a lot, and a per-farmer summary. Every
 * action hands its input to the storage service and turns the service's result into an HTTP
 * answer. Only the release action checks rights in code: it reads the caller's effective
 * permission strings through HasAsync before the service runs, so a refused caller changes
 * nothing.
 */
using Aegis.Security.Core.Abstractions;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Storage;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Storage;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Bags held for a farmer — this is where the bags are received, looked at, and handed back.
/// </summary>
[ApiController]
[Route("api/storage")]
[RequiresFeature("services")]
public sealed class StorageController : TenantControllerBase
{
    private readonly IStorageService _storage;
    /// <summary>
    /// Used with _user only by HasAsync, for the rights that release checks in code.
    /// </summary>
    private readonly IPermissionEvaluator _permissions;
    private readonly ICurrentUser _user;

    public StorageController(IStorageService storage, IPermissionEvaluator permissions, ICurrentUser user)
    {
        _storage = storage;
        _permissions = permissions;
        _user = user;
    }

    /// <summary>
    /// The fourth argument of the query object is passed as null. Status, party and season go to
    /// the service as separate filters.
    /// </summary>
    [HttpGet("lots")]
    public async Task<IActionResult> Lots(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null,
        [FromQuery] string? sort = null,
        [FromQuery] DateOnly? from = null,
        [FromQuery] DateOnly? to = null,
        [FromQuery] StorageLotStatus? status = null,
        [FromQuery] Guid? partyId = null,
        [FromQuery] string? season = null,
        CancellationToken ct = default)
        => Ok(await _storage.ListAsync(new(page, pageSize, search, null, sort, from, to), status, partyId, season, ct));

    [HttpGet("lots/{id:guid}")]
    public async Task<IActionResult> Lot(Guid id, CancellationToken ct)
        => (await _storage.GetAsync(id, ct)).ToOk();

    [HttpPost("lots")]
    public async Task<IActionResult> Receive([FromBody] ReceiveStorageLot input, CancellationToken ct)
        => (await _storage.ReceiveAsync(input, ct)).ToOk();

    /// <summary>
    /// A missing body becomes a CancelDocument holding null, so a cancel can be posted with no body
    /// at all.
    /// </summary>
    [HttpPost("lots/{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id, [FromBody] CancelDocument? input, CancellationToken ct = default)
        => (await _storage.CancelAsync(id, input ?? new CancelDocument(null), ct)).ToNoContent();

    [HttpGet("lots/{id:guid}/release-preview")]
    public async Task<IActionResult> Preview(Guid id, [FromQuery] int bags, CancellationToken ct)
        => (await _storage.PreviewReleaseAsync(id, bags, ct)).ToOk();

    [HttpPost("lots/{id:guid}/release")]
    public async Task<IActionResult> Release(Guid id, [FromBody] ReleaseStorageBags input, CancellationToken ct)
    {
        // Only a forced release with ReleaseAnyway set needs the extra right. HasAsync answers
        // false for an unauthenticated caller, so such a caller is refused here.
        if (input.ReleaseAnyway && !await HasAsync("Sales.Cancel", ct))
            // Voiding a dadon rewrites the shop's books, so handing the bags over
            // while one is open takes the same right as voiding it.
            return ApiResults.Problem(Error.Forbidden(
                "Releasing bags while a dadon is open needs a supervisor's right. | \u0985\u0997\u09cd\u09b0\u09bf\u09ae \u09ac\u09be\u0995\u09bf \u09a5\u09be\u0995\u09a4\u09c7 \u0996\u09be\u09b2\u09be\u09b8 \u09a6\u09bf\u09a4\u09c7 \u09b8\u09c1\u09aa\u09be\u09b0\u09ad\u09be\u0987\u099c\u09be\u09b0\u09c7\u09b0 \u0985\u09a8\u09c1\u09ae\u09a4\u09bf \u09b2\u09be\u0997\u09c7\u0964"));

        // A null Payments list makes the comparison false, as does an empty one, so the payment
        // right is checked only when money actually comes in.
        if (input.Payments?.Count > 0 && !await HasAsync("Payment.Create", ct))
            // A release is also how a farmer is paid for his stock. Taking that
            // money takes the right to receive a payment, not just to hand bags over.
            return ApiResults.Problem(Error.Forbidden(
                "Taking money with a release also needs the right to receive payments."));

        // Reached only when each right the request needs has been confirmed.
        return (await _storage.ReleaseAsync(id, input, ct)).ToOk();
    }

    /// <summary>
    /// Lending pays money out against the lot, so the attribute adds the payment right to the
    /// action.
    /// </summary>
    [HttpPost("lots/{id:guid}/advance")]
    [AlsoRequires("Payment.Create")]
    public async Task<IActionResult> Lend(Guid id, [FromBody] LendAgainstLot input, CancellationToken ct)
        => (await _storage.LendAsync(id, input, ct)).ToOk();

    [HttpGet("farmers/{partyId:guid}")]
    [AlsoRequires("Party.Read")]
    public async Task<IActionResult> Farmer(Guid partyId, CancellationToken ct)
        => (await _storage.FarmerAsync(partyId, ct)).ToOk();

    /// <summary>Two permissions answer this page, checked here rather than by attribute.</summary>
    private async Task<bool> HasAsync(string permission, CancellationToken ct)
        => _user.IsAuthenticated && (await _permissions.GetEffectiveStringsAsync(_user.UserId, ct)).Contains(permission);
}
