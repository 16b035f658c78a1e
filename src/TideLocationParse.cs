/*
 * Turns typed text into a latitude and longitude. TryParse splits the text into two pieces, by a
 * semicolon, a comma followed by space, a lone comma, or whitespace. One reads each piece with the
 * Number pattern into a value and an optional hemisphere letter. The letters can swap the pair and
 * set signs. Results out of range or at 0,0 are rejected.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SyneVan;

/// <summary>
/// Reads a typed position such as "50.7, -1.3", "50,7; -1,3" or "50.7N 1.3W".
/// </summary>
public static class TideLocationParse
{
    public static bool TryParse(string? text, out double lat, out double lon)
    {
        lat = lon = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        string s = text.Trim();
        string[] parts;
        if (s.Contains(';'))
            parts = s.Split(';');
        else if (Regex.IsMatch(s, @",\s"))
            parts = Regex.Split(s, @",\s+");
        else if (s.Count(c => c == ',') == 1 && (!Regex.IsMatch(s, @"\d,\d") || s.Contains('.')))
            parts = s.Split(',');
        else if (s.Count(c => c == ',') == 1 && Regex.IsMatch(s, @"^\s*[+-]?\d+,\d+\s*$"))
            // A single number with a decimal comma, not a pair.
            return false;
        else
            parts = Regex.Split(s, @"\s+");

        if (parts.Length != 2)
            return false;
        if (!One(parts[0], out double first, out char firstLetter))
            return false;
        if (!One(parts[1], out double second, out char secondLetter))
            return false;

        // Longitude written first.
        if (firstLetter is 'E' or 'W' || secondLetter is 'N' or 'S')
        {
            (first, second) = (second, first);
            (firstLetter, secondLetter) = (secondLetter, firstLetter);
        }
        // Letters still in the wrong slot after the swap, such as "1E 2W", mean the pair can't be
        // read.
        if (firstLetter is 'E' or 'W' || secondLetter is 'N' or 'S')
            return false;

        // S or W always makes the value negative, whatever sign was typed; N and E keep the typed
        // sign.
        if (firstLetter == 'S') first = -Math.Abs(first);
        if (secondLetter == 'W') second = -Math.Abs(second);

        if (first < -90 || first > 90 || second < -180 || second > 180)
            return false;
        if (first == 0 && second == 0)
            return false;

        lat = first;
        lon = second;
        return true;
    }

    private static bool One(string piece, out double value, out char letter)
    {
        value = 0;
        letter = ' ';
        var m = Number.Match(piece);
        if (!m.Success)
            return false;
        if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return false;
        if (m.Groups[2].Success)
            letter = char.ToUpperInvariant(m.Groups[2].Value[0]);
        return true;
    }

    private static readonly Regex Number =
        new(@"^\s*([+-]?\d{1,3}(?:[.,]\d+)?)\s*°?\s*([NSEWnsew])?\s*$", RegexOptions.Compiled);
}
