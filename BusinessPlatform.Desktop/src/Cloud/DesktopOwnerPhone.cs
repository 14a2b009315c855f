using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Accounts;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Desktop.Cloud;

/// <summary>
/// Copies the owner's own number from Cytanex Cloud to this computer. The owner
/// is who signs in here too — one number. Fail-soft: an offline computer keeps
/// what it already has.
/// </summary>
public sealed class DesktopOwnerPhone
{
    private readonly CloudClient cloud;
    private readonly IAccountPhoneWriter phones;
    private readonly ILogger<DesktopOwnerPhone> log;

    public DesktopOwnerPhone(CloudClient cloud, IAccountPhoneWriter phones, ILogger<DesktopOwnerPhone> log)
    {
        this.cloud = cloud;
        this.phones = phones;
        this.log = log;
    }

    public async Task CopyAsync(string accessToken, Guid localOwnerId, CancellationToken ct)
    {
        var contact = await cloud.AccountContactAsync(accessToken, ct);
        // A failed or empty answer leaves the local number as it is, so an offline sign-in still
        // goes ahead.
        if (!contact.Ok || contact.Value is null) return;
        // The cloud holds whatever shape it was given; the local databases hold
        // the canonical one.
        var number = PhoneIdentity.CanonicalBdMobile(contact.Value.Phone);
        // A number that does not parse as a canonical Bangladeshi mobile is never copied.
        if (number is null) return;
        // A collision does not block the sign-in.
        if (!await phones.SetPhoneAsync(localOwnerId, number, ct))
            log.LogWarning("The owner's cloud number is already on another account on this computer; not copied.");
    }
}
