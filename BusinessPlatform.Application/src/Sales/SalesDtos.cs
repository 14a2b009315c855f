/*
 * Cancellation request with an optional reason, plus a document id-and-number reference.
 */
using System.Text.Json.Serialization;

namespace BusinessPlatform.Application.Sales;

public sealed record CancelDocument(string? Reason = null)
{
    /// <summary>
    /// System.Text.Json skips this property both ways, so only code sets it, via init.
    /// </summary>
    [JsonIgnore]
    public bool FromJewellery { get; init; }
}

public sealed record DocumentLink(Guid Id, string Number);
