/*
 * Turns a typed boat name into title case: it trims it, splits on spaces (dropping empty runs),
 * title-cases each word under the phone's current culture, keeps words made only of Roman numeral
 * letters all in capitals, and joins them with single spaces.
 */
using System.Globalization;

namespace SyneVan;

public static class BoatNameFormat
{
    // A word made only of Roman numeral letters, in any case, is kept in capitals.
    static bool IsRomanNumeral(string w)
    {
        if (w.Length == 0) return false;
        foreach (var ch in w)
        {
            var u = char.ToUpperInvariant(ch);
            if (u is not ('I' or 'V' or 'X' or 'L' or 'C' or 'D' or 'M'))
                return false;
        }
        return true;
    }

    public static string ToProper(string raw)
    {
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return "";

        var ti = CultureInfo.CurrentCulture.TextInfo;
        var words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // For example, "  mary   rose ii " gives "Mary Rose II".
        for (int i = 0; i < words.Length; i++)
            words[i] = IsRomanNumeral(words[i])
                ? words[i].ToUpperInvariant()
                : ti.ToTitleCase(words[i].ToLowerInvariant());

        return string.Join(' ', words);
    }
}
