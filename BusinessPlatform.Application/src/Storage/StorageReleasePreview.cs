namespace BusinessPlatform.Application.Storage;

/// <summary>What releasing a given number of bags would cost — a preview for the release screen; compute again when the
/// actual release is confirmed (the number can move while the screen is open).</summary>
public sealed record StorageReleasePreview(
    int    Bags,
    decimal RatePerBag,
    decimal Rent,
    int    BagsLeftAfter,
    decimal AdvanceOutstanding,
    bool   RentBeforeRelease);
