/*
 * Defines the two platform codes and maps free text and platforms to them.
 */
namespace BusinessPlatform.Domain.Desktop;

public static class DesktopPlatform
{
    public const string Windows = "windows";
    public const string Android = "android";

    public static string Normalize(string? value) =>
        string.Equals(value?.Trim(), Android, StringComparison.OrdinalIgnoreCase) ? Android : Windows;

    /// <summary>
    /// Compares with exact case, so pass a normalized value. For example, Android gives PC, while
    /// android gives PH.
    /// </summary>
    public static string SeriesPrefix(string? platform) => platform == Android ? "PH" : "PC";
}
