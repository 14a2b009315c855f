namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// A bare error answer, serialized as <c>{ "error": … }</c> like the other refusals the API
/// writes by hand.
/// </summary>
public sealed record ErrorEnvelope<T>(T Error);
