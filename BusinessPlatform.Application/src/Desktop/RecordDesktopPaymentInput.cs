using BusinessPlatform.Application.Billing;
using BusinessPlatform.Domain.Desktop;

namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// A desktop subscription payment taken outside the site: the offline payment details, what it
/// pays for, and how many months of cloud sync to extend.
/// </summary>
public sealed record RecordDesktopPaymentInput(
    OfflinePaymentInput Payment, DesktopPaymentPurpose Purpose, int ExtendCloudMonths = 0);
