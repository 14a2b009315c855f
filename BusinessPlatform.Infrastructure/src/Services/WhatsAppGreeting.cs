/*
 * Prepends a salam greeting line to a WhatsApp message body unless it already starts with one.
 * Apply takes a usable first name from FirstName, strips an existing opener such as "Hi Tom," or a
 * bare "Tom,", and picks Bengali or English wording by bn.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BusinessPlatform.Infrastructure.Services;

public static class WhatsAppGreeting
{
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    { "there", "গ্রাহক", "customer", "user" };

    public static string Apply(string body, string name, bool bn)
    {
        if (Salam.IsMatch(body))
        {
            return body;
        }

        var first = FirstName(name);
        var rest = body.TrimStart();
        // "Hello Tom, order shipped" becomes "order shipped".
        var stripped = Opener.Replace(rest, "", 1);

        if (stripped == rest && first != null)
        {
            // Tried only when no opener matched, with the name escaped so it matches literally.
            stripped = Regex.Replace(rest, "^" + Regex.Escape(first) + @"\s*[,!।]\s*", "");
        }

        if (stripped.Length > 0 && !bn)
        {
            // Bengali text is left as it is, since that script has no case.
            stripped = char.ToUpperInvariant(stripped[0]) + stripped[1..];
        }

        var suffix = first == null ? "" : (bn ? $" {first} ভাই/আপু" : $" {first} Bhai/Apu");
        var greeting = (bn ? "আসসালামু আলাইকুম" : "Assalamu Alaikum") + suffix + ",";
        return greeting + "\n" + stripped;
    }

    internal static string? FirstName(string? name)
    {
        var t = name?.Trim();
        if (string.IsNullOrEmpty(t)) return null;

        // "Tom Lee," yields "Tom"; a token with a digit, "@" or a placeholder word yields null, so
        // the greeting carries no name.
        var first = t.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)[0].Trim(',', '.');
        if (first.Length == 0 || first.Any(char.IsDigit) || first.Contains('@') || Placeholders.Contains(first))
        {
            return null;
        }
        return first;
    }

    private static readonly Regex Salam = new(
        @"^\s*(আসসালামু|আস-সালামু|Assalamu|Assalamualaikum|As-salamu)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Opener = new(
        @"^(প্রিয়|হ্যালো|হাই|সালাম|Hi|Hello|Hey|Dear)\s+[^,!।\n]{0,40}[,!।]\s*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
