using System;
using System.Collections.Generic;
using System.Text;

namespace SyneVan;

/// <summary>
/// Turns a typed phone number into the digits wa.me expects.
///
/// A number written without its country code is completed from the region the caller supplies; this does
/// not guess the region itself, and it does not know whether a number is in use.
/// </summary>
internal static class WhatsAppLink
{
	/// <summary>
	/// Accepted length of an international number, country code included. E.164 allows at most 15 digits.
	/// </summary>
	const int MinDigits = 8, MaxDigits = 15;

	/// <summary>The digits to open, and whether the country code was added rather than typed.</summary>
	/// <param name="Digits">Bare digits, no plus. wa.me's own form.</param>
	internal readonly record struct Resolved(string Digits, bool CountryCodeAdded, string CountryCode)
	{
		public string Display => "+" + Digits;
		public string Url     => "https://wa.me/" + Digits;
	}

	// How a country treats a leading 0 when called from abroad: dropped, never written, or kept (Italy).
	enum Trunk { DropZero, None, KeepZero }

	/// <param name="regionIso2">
	/// ISO 3166-1 two-letter region used to complete a number written without its country code.
	/// </param>
	internal static Resolved? Resolve(string typed, string regionIso2)
	{
		if (string.IsNullOrWhiteSpace(typed))
			return null;

		string text = typed.Trim();

		// Numbers written with letters are not resolved.
		foreach (char c in text)
		{
			if (char.IsLetter(c))
				return null;
		}

		// A "(0)" marks a trunk prefix kept at home and dropped when dialling from abroad. We are
		// opening WhatsApp, so it is dropped.
		text = text.Replace("(0)", "");

		string digits = DigitsOf(text);
		if (digits.Length == 0)
			return null;

		// A written + is definitive; 00 is the same statement two characters longer, and punctuation has
		// already fallen out.
		if (text.StartsWith('+'))
			return Check(digits);
		if (text.StartsWith("00"))
			return Check(digits[2..]);

		// A null or empty region matches nothing, so an unprefixed number then resolves to null.
		string region = (regionIso2 ?? "").Trim();

		if (NorthAmerican.Contains(region))
		{
			// NANP: an optional leading 1, then ten digits whose area code cannot start with 0 or 1.
			string core = digits.Length == 11 && digits[0] == '1' ? digits[1..] : digits;
			if (core.Length != 10 || core[0] is '0' or '1')
				return null;

			return Check("1" + core, countryCodeAdded: true, countryCode: "1");
		}

		if (!Countries.TryGetValue(region, out var country))
			return null;

		string national = digits;
		switch (country.Trunk)
		{
			// For example, GB "07700 900123" becomes "447700900123".
			case Trunk.DropZero when national.StartsWith('0'):
				national = national[1..];
				break;
			case Trunk.None when national.StartsWith('0'):
				// These countries have no trunk 0, so a leading one is not a valid number.
				return null;
		}

		if (national.Length == 0)
			return null;

		// KeepZero falls through the switch untouched. For example, IT "06 1234567" becomes
		// "39061234567".
		return Check(country.Code + national, countryCodeAdded: true, countryCode: country.Code);
	}

	static Resolved? Check(string digits, bool countryCodeAdded = false, string countryCode = "")
	{
		// The length counts the country code. For example, 447700900123 is 12 digits, so it is
		// accepted.
		if (digits.Length < MinDigits || digits.Length > MaxDigits)
			return null;

		// No country code starts with 0.
		if (digits[0] == '0')
			return null;

		return new Resolved(digits, countryCodeAdded, countryCode);
	}

	static string DigitsOf(string text)
	{
		var sb = new StringBuilder(text.Length);
		foreach (char c in text)
		{
			if (c is >= '0' and <= '9')
				sb.Append(c);
		}

		return sb.ToString();
	}

	/// <summary>
	/// ISO 3166-1 region to its E.164 country code and the handling of its trunk 0.
	/// </summary>
	static readonly Dictionary<string, (string Code, Trunk Trunk)> Countries = new(StringComparer.OrdinalIgnoreCase)
	{
		["GB"] = ("44", Trunk.DropZero), ["IE"] = ("353", Trunk.DropZero), ["FR"] = ("33", Trunk.DropZero),
		["DE"] = ("49", Trunk.DropZero), ["NL"] = ("31", Trunk.DropZero), ["BE"] = ("32", Trunk.DropZero),
		["CH"] = ("41", Trunk.DropZero), ["AT"] = ("43", Trunk.DropZero), ["SE"] = ("46", Trunk.DropZero),
		["FI"] = ("358", Trunk.DropZero), ["HR"] = ("385", Trunk.DropZero), ["TR"] = ("90", Trunk.DropZero),
		["AU"] = ("61", Trunk.DropZero), ["NZ"] = ("64", Trunk.DropZero), ["ZA"] = ("27", Trunk.DropZero),

		["ES"] = ("34", Trunk.None), ["PT"] = ("351", Trunk.None), ["NO"] = ("47", Trunk.None),
		["DK"] = ("45", Trunk.None), ["GR"] = ("30", Trunk.None), ["LU"] = ("352", Trunk.None),
		["IS"] = ("354", Trunk.None), ["MT"] = ("356", Trunk.None), ["CY"] = ("357", Trunk.None),

		// Italian mobiles start 3 and landlines are 0 followed by the area: that 0 stays.
		["IT"] = ("39", Trunk.KeepZero),
	};

	/// <summary>Every region sharing +1. The number alone looks the same from all of them.</summary>
	static readonly HashSet<string> NorthAmerican = new(StringComparer.OrdinalIgnoreCase)
	{
		"US", "CA", "AG", "AI", "AS", "BB", "BM", "BS", "DM", "DO", "GD", "GU", "JM", "KN", "KY", "LC",
		"MP", "MS", "PR", "SX", "TC", "TT", "VC", "VG", "VI",
	};
}
