/*
 * Estimates how many SMS segments a body needs and splits it into segment-sized parts. Measure
 * counts GSM-7 units and falls back to UCS-2 as soon as any character is outside both GSM sets.
 * Build turns a unit count into a segment count and leftover capacity. Count, IsGsm7 and Split all
 * start from Measure, and Split reuses its encoding and per-segment capacity.
 */
using System.Collections.Frozen;

namespace BusinessPlatform.Sms;

public enum SmsEncoding { Gsm7, Ucs2 }

public readonly record struct SmsSegmentInfo(
    SmsEncoding Encoding,
    int Units,
    int Segments,
    int CapacityPerSegment,
    int Remaining);

public static class SmsSegments
{
    public const int Gsm7Single = 160, Gsm7Multi = 153;
    public const int Ucs2Single = 70,  Ucs2Multi = 67;

    // Basic set: 1 unit per char.
    private const string BasicChars = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
    // Extended set: costs 2 units when you send it (the 0x1B escape code).
    private const string ExtendedChars = "\f^{}\\[~]|€";

    public static SmsSegmentInfo Measure(string? body)
    {
        var s = body ?? string.Empty;
        int units = 0;
        bool gsm7 = true;
        foreach (char c in s)
        {
            if (Basic.Contains(c)) units += 1;
            else if (Extended.Contains(c)) units += 2;
            else { gsm7 = false; break; }
        }
        // In UCS-2 each UTF-16 char is one unit, so a surrogate pair counts as two.
        if (!gsm7) { units = s.Length; return Build(SmsEncoding.Ucs2, units, Ucs2Single, Ucs2Multi); }
        return Build(SmsEncoding.Gsm7, units, Gsm7Single, Gsm7Multi);
    }

    private static SmsSegmentInfo Build(SmsEncoding encoding, int units, int single, int multi)
    {
        // A body that fits in one segment keeps the full single capacity; an empty body gives 1
        // segment with 160 remaining.
        if (units <= single)
            return new(encoding, units, 1, single, single - units);

        // Ceiling division: 161 GSM-7 units at 153 per part gives 2 segments and 306 - 161 = 145
        // remaining.
        int segments = (units + multi - 1) / multi;
        int remaining = segments * multi - units;
        return new(encoding, units, segments, multi, remaining);
    }

    public static int Count(string? body) => Measure(body).Segments;

    public static bool IsGsm7(string? body) => Measure(body).Encoding == SmsEncoding.Gsm7;

    /// Splits the body into parts that each fit the per-segment capacity.
    public static IReadOnlyList<string> Split(string? body)
    {
        var s = body ?? string.Empty;
        var info = Measure(s);
        if (info.Segments <= 1) return [s];

        int cap = info.CapacityPerSegment;
        var parts = new List<string>(info.Segments);
        int start = 0, units = 0;

        for (int i = 0; i < s.Length; i++)
        {
            int u;
            int chars;
            if (info.Encoding == SmsEncoding.Gsm7)
            {
                u = Extended.Contains(s[i]) ? 2 : 1;
                chars = 1;
            }
            else
            {
                // A surrogate pair is taken as one step of two units, so it is never split across
                // parts.
                u = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? 2 : 1;
                chars = u;
            }

            if (units + u > cap)
            {
                parts.Add(s[start..i]);
                start = i;
                units = 0;
            }
            units += u;
            // Skips the low surrogate that was already counted.
            i += chars - 1;
        }

        if (start < s.Length) parts.Add(s[start..]);
        return parts;
    }

    private static readonly FrozenSet<char> Basic    = BasicChars.ToFrozenSet();
    private static readonly FrozenSet<char> Extended = ExtendedChars.ToFrozenSet();
}
