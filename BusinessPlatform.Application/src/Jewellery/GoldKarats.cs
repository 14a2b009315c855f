using System.Text.RegularExpressions;

namespace BusinessPlatform.Application.Jewellery;

/// <summary>The karats the jeweller trades in, and how a typed karat is brought to one spelling.</summary>
public static class GoldKarats
{
    /// <summary>A karat written by hand comes out as anything ("18k", " 21 K", "22 karat").</summary>
    public static string Clean(string karat)
    {
        // Null is treated as empty, and inner whitespace runs shrink to one space, so " 21  K"
        // becomes "21 K".
        var c = Regex.Replace((karat ?? "").Trim(), @"\s+", " ");
        // Only a number followed by k or K matches, so "22 karat" is returned as typed.
        var m = Regex.Match(c, @"^(\d+(?:\.\d+)?) ?[kK]$");
        return m.Success ? m.Groups[1].Value + "K" : c;
    }

    /// <summary>
    /// Comparison key ignoring spaces and case: "18 k" gives "18k".
    /// </summary>
    public static string Key(string karat) => Clean(karat).Replace(" ", "").ToLowerInvariant();

    public static readonly IReadOnlyList<string> Default = [ "22K", "21K", "18K", "Traditional", "Silver" ];
}
