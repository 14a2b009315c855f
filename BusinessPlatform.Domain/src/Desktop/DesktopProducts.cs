/*
 * Names the three product codes and derives one from device counts.
 */
namespace BusinessPlatform.Domain.Desktop;

public static class DesktopProducts
{
    public const string Desktop = "desktop";
    public const string Mobile = "mobile";
    public const string Combo = "combo";

    /// <summary>
    /// Compares with exact case, so Desktop or null returns false.
    /// </summary>
    public static bool IsKnown(string? value) => value == Desktop || value == Mobile || value == Combo;

    public static string Of(int computers, int phones)
    {
        // Both counts must be positive to get combo. For example, (2, 1) gives combo, (0, 3) gives
        // mobile, and (0, 0) or negative counts give desktop.
        if (computers > 0 && phones > 0)
            return Combo;
        return phones > 0 ? Mobile : Desktop;
    }
}
