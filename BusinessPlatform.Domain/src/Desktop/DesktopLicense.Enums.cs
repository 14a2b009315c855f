/*
 * Enums for desktop licensing: licence kind, status, sync mode and payment purpose, each with
 * explicit numeric values.
 */
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Desktop;

public enum DesktopLicenseKind { Key = 0, Subscription = 1, Trial = 2 }
public enum DesktopLicenseStatus { Active = 0, Suspended = 1, Revoked = 2 }
public enum DesktopSyncMode { Exclusive = 0, Shared = 1 }
public enum DesktopPaymentPurpose { Purchase = 0, CloudSync = 1, Upgrade = 2, Refund = 3, Other = 9 }
