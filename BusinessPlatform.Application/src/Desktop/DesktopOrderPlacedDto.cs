namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// Απάντηση για ένα order που τοποθετήθηκε.
/// Επιστρέφει το orderId που δημιουργήθηκε, το ποσό και το νόμισμα.
///
/// DiscountAmount — ποσό έκπτωσης (default 0).
/// CouponRefused — προαιρετικό, όταν ένα coupon δεν έγινε δεκτό.
/// </summary>
public sealed record DesktopOrderPlacedDto(
    Guid OrderId,
    decimal Amount,
    string CurrencyCode,
    decimal DiscountAmount = 0m,
    string? CouponRefused = null);
