using System.Globalization;
using System.Text;
using BusinessPlatform.Application.Accounts;

namespace BusinessPlatform.Application.Common;

/// <summary>
/// Builds the Postgres patterns for a search-as-you-type query.
///
/// This class does not decide which row matched — that is the database's
/// job. It only produces the thing to match <i>with</i>, and it is pure.
/// </summary>
public static class SearchTerms
{
    /// <summary>How many words to search on. Words beyond this are
    /// dropped.</summary>
    public const int MaxWords = 8;

    /// <summary>The escape character the LIKE patterns are built with, so
    /// that a <c>%</c> or a <c>_</c> can be searched for as itself rather
    /// than as a wildcard.</summary>
    public const string Escape = "\\";

    /// <summary>
    /// Index of each character equals its digit value, so IndexOf maps a Bangla digit to its ASCII
    /// digit and BnDigits[c - '0'] maps back.
    /// </summary>
    private const string BnDigits = "০১২৩৪৫৬৭৮৯";

    /// <summary>
    /// A match at the start of a word, and nowhere in the middle. The
    /// user's text that follows it is escaped with
    /// <see cref="RegexEscape"/>.
    /// </summary>
    private const string WordStartPrefix = @"(^|[^[:alnum:]])";

    /// <summary>
    /// The query's words — folded, de-duplicated and capped — each as a
    /// <c>%…%</c> LIKE pattern.
    /// </summary>
    public static IReadOnlyList<string> Patterns(string query)
    {
        // Null, empty or blank queries produce no patterns, so callers must treat an empty list as
        // "no filter" or "no match" themselves.
        if (string.IsNullOrWhiteSpace(query)) return [];
        return Fold(query)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct()
            .Take(MaxWords)
            .Select(w => $"%{EscapeLike(w)}%")
            .ToList();
    }

    /// <summary>Patterns for a people column.
    ///
    /// A query made only of digits, spaces, dashes and plus signs, with at
    /// least one space, that reads as a BD mobile gets <b>one</b> pattern
    /// built from its canonical form (<c>PhoneIdentity.CanonicalBdMobile</c>)
    /// less its first character. Otherwise each pattern of
    /// <see cref="Patterns"/> whose word reads as a BD mobile is replaced the
    /// same way, and the rest are kept as they are.</summary>
    public static IReadOnlyList<string> PeoplePatterns(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return [];
        // A spaced number such as "017 1234 5678" would otherwise split into short words that each
        // match too widely; it is tried whole first.
        if (query.Any(char.IsWhiteSpace)
            && query.All(c => char.IsDigit(c) || c is ' ' or '-' or '+'))
        {
            var canon = PhoneIdentity.CanonicalBdMobile(query);
            // Dropping the canonical form's first character lets the pattern match stored numbers
            // written with or without that character.
            if (canon is not null) return ["%" + canon[1..] + "%"];
        }
        return Patterns(query)
            .Select(p =>
            {
                // Trim('%') undoes only the wrapping; a word with escaped characters keeps its
                // backslashes and will not read as a mobile.
                var digits = PhoneIdentity.CanonicalBdMobile(p.Trim('%'));
                // Two words can map to the same canonical number, hence the Distinct after.
                return digits is null ? p : "%" + digits[1..] + "%";
            })
            .Distinct()
            .ToList();
    }

    /// <summary>The query as the words it contains — folded, with Bangla
    /// digits as ASCII, de-duplicated and capped — each with the forms it
    /// should be looked for in: its own, and its Bangla-digit spelling when
    /// that differs.</summary>
    public static IReadOnlyList<Word> Words(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return [];
        // Bangla digits fold to ASCII; anything that is not a letter, digit
        // or mark separates words.
        var buf = new StringBuilder();
        var folded = Fold(query);
        for (var i = 0; i < folded.Length; i++)
        {
            var c = folded[i];
            // Applied after Fold, so Bangla digits that survive NFKC still become ASCII here.
            var bn = BnDigits.IndexOf(c);
            // Punctuation becomes a space so "a-b" yields two words; marks stay so Bangla vowel
            // signs are not split from their letter.
            buf.Append(bn < 0 ? (char.IsLetterOrDigit(c) || IsMark(c) ? c : ' ') : (char)('0' + bn));
        }
        var text = buf.ToString();
        return text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Distinct()
            .Take(MaxWords)
            .Select(w =>
            {
                // Reverse mapping: "a12" gives "a১২"; a word without digits comes out equal and
                // gets no second form.
                var ascii = new string(w.Select(c => c is >= '0' and <= '9' ? BnDigits[c - '0'] : c).ToArray());
                var forms = new List<WordForm> { FormOf(w) };
                if (ascii != w) forms.Add(FormOf(ascii));
                return new Word(w, forms);
            }).ToList();
    }

    /// <summary>A regex matching the words in order, the first at the start
    /// of a word, with only non-alphanumerics between them.</summary>
    public static string PhraseRegex(IReadOnlyList<Word> words) =>
        WordStartPrefix + string.Join("[^[:alnum:]]+", words.Select(w => RegexEscape(w.Text)));

    /// <summary>A word's forms, one pattern each: its substring, its
    /// word-start regex, and the compact pattern when the word has both a
    /// letter and a digit.</summary>
    private static WordForm FormOf(string w) =>
        new($"%{EscapeLike(w)}%",
            WordStartPrefix + RegexEscape(w),
            w.Any(char.IsLetter) && w.Any(char.IsDigit) ? $"%{EscapeLike(w)}%" : null);

    /// <summary>One form of a word: its <c>%…%</c> LIKE substring, its
    /// word-start regex, and <c>Compact</c>, present only when the word has
    /// both a letter and a digit.</summary>
    public sealed record WordForm(string Like, string WordStart, string? Compact);

    /// <summary>One word of a query with every form it can match.
    /// <c>Forms[0]</c> is the word as folded; <c>Forms[1]</c>, when
    /// present, is its Bangla-digit spelling.</summary>
    public sealed record Word(
        string Text,
        IReadOnlyList<WordForm> Forms);

    /// <summary>Whether a character is a combining mark, which belongs to
    /// the word it is part of.</summary>
    private static bool IsMark(char c)
    {
        var u = char.GetUnicodeCategory(c);
        return u is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;
    }

    /// <summary>NFKC and lower-case, with zero-width characters
    /// removed.</summary>
    private static string Fold(string s) => s.Normalize(NormalizationForm.FormKC)
        .ToLowerInvariant()
        .Replace("\u200B", "").Replace("\u200C", "").Replace("\u200D", "").Replace("\uFEFF", "");

    /// <summary>Escapes the characters a POSIX regex reads as
    /// syntax.</summary>
    public static string RegexEscape(string s)
    {
        var sb = new StringBuilder(s.Length + 4);
        foreach (var c in s)
        {
            // Hyphen is escaped too so a word is safe inside or outside a bracket expression.
            if (@"\.^$|?*+()[]{}-".Contains(c)) sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Escapes all three, in that order — the escape character
    /// is itself one of the three.</summary>
    public static string EscapeLike(string s) =>
        s.Replace(@"\", @"\\", StringComparison.Ordinal)
            .Replace("%", @"\%", StringComparison.Ordinal)
            .Replace("_", @"\_", StringComparison.Ordinal);
}
