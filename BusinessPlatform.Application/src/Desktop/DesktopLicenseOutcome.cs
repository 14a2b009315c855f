/*
 * Reports a desktop license result: a token on success, or a code and message on failure,
 * optionally with devices.
 */
namespace BusinessPlatform.Application.Desktop;

public sealed record DesktopDeviceDto(
    Guid ActivationId,
    string? DeviceName,
    DateTimeOffset ActivatedAtUtc,
    DateTimeOffset LastSeenAtUtc,
    string? AppVersion);

public sealed record DesktopLicenseOutcome(
    string? Token,
    string? Code = null,
    string? Message = null,
    IReadOnlyList<DesktopDeviceDto>? Devices = null)
{
    public string? AccountEmail { get; init; }

    public string? AccountPhone { get; init; }

    /// <summary>
    /// Success depends only on Token, so a set Code or Message never makes it Ok.
    /// </summary>
    public bool Ok => Token is not null;

    /// <summary>
    /// Token stays null here, so Ok is false.
    /// </summary>
    public static DesktopLicenseOutcome Fail(
        string code, string message, IReadOnlyList<DesktopDeviceDto>? devices = null)
        => new(null, code, message, devices);
}
