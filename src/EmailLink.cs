using System.Linq;
namespace SyneVan;

static class EmailLink
{
    /// Split what's typed (spaces, commas, semicolons, newlines -- any of them counts)
    /// and keep what looks like an address, in the order it was typed, with no repeats.
    /// A stray bit of typing is simply not in the list rather than sent as a bad address.
    internal static System.Collections.Generic.IReadOnlyList<string> Recipients(string typed)
    {
        var result = new System.Collections.Generic.List<string>();
        if (string.IsNullOrWhiteSpace(typed))
            return result;
        foreach (var piece in typed.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' },
            System.StringSplitOptions.RemoveEmptyEntries))
        {
            var address = piece.Trim().Trim('<', '>', '"', '\'');
            // A pasted mailto: prefix is dropped so the stored address matches what a typed one
            // would be.
            if (address.StartsWith("mailto:", System.StringComparison.OrdinalIgnoreCase))
                address = address.Substring("mailto:".Length);
            // Repeats are compared ignoring case, so the first spelling typed is the one kept.
            if (LooksLikeAddress(address)
                && !result.Any(x => string.Equals(x, address, System.StringComparison.OrdinalIgnoreCase)))
                result.Add(address);
        }
        return result;
    }

    /// mailto: addressed to several people at once -- the same kind of link as a
    /// single address, with the rest joined by commas (RFC 6068's way of saying it).
    /// Each address is escaped exactly as it would be on its own.
    internal static string MailtoUri(System.Collections.Generic.IReadOnlyList<string> addresses)
        => "mailto:" + string.Join(",", addresses.Select(Escape));

    /// Escape the characters that would otherwise end the address part of the link
    /// (the start of a query or fragment) or be read as an escape of their own.
    private static string Escape(string address)
        => address.Replace("%", "%25").Replace("?", "%3F").Replace("#", "%23");

    /// Just enough checking to catch typos and accidental paste -- a real address has a
    /// name, an @ sign, and something that looks like a domain after it. This deliberately
    /// isn't a full RFC 5322 parser.
    private static bool LooksLikeAddress(string text)
    {
        var at = text.IndexOf('@');
        // Exactly one @, with at least one character before it and after it; "@x.org", "a@@b" and
        // "a@" are all refused.
        if (at <= 0 || at != text.LastIndexOf('@') || at == text.Length - 1)
            return false;
        var domain = text.Substring(at + 1);
        if (!domain.Contains('.') || domain.StartsWith('.') || domain.EndsWith('.') || domain.Contains(".."))
            return false;
        foreach (var c in text)
            if (char.IsWhiteSpace(c) || char.IsControl(c) || c == ',' || c == ';' || c == '<' || c == '>')
                return false;
        return true;
    }
}
