using System.Globalization;
using System.Text;

namespace SyneVan;

/// <summary>
/// Capitalises the text of an Entry when it loses focus. There are two forms:
///   • Words — skippers' and boat names. Names with an inner capital are left
///     alone ("McLaren", "iPhone"); every other word gets a capital first letter.
///   • Sentence — notes ("test ok?" becomes "Test ok?"). Only the first letter of
///     the field changes.
/// </summary>
public static class AutoCapitalize
{
	public static readonly BindableProperty WordsProperty =
		BindableProperty.CreateAttached("Words", typeof(bool), typeof(AutoCapitalize), false, propertyChanged: OnWordsChanged);

	public static readonly BindableProperty SentenceProperty =
		BindableProperty.CreateAttached("Sentence", typeof(bool), typeof(AutoCapitalize), false, propertyChanged: OnSentenceChanged);

	public static bool GetWords(BindableObject o) => (bool)o.GetValue(WordsProperty);
	public static void SetWords(BindableObject o, bool value) => o.SetValue(WordsProperty, value);
	public static bool GetSentence(BindableObject o) => (bool)o.GetValue(SentenceProperty);
	public static void SetSentence(BindableObject o, bool value) => o.SetValue(SentenceProperty, value);

	/// <summary>
	/// For notes: the keyboard is asked for sentence capitalisation. When the field
	/// loses focus, its first letter is made a capital.
	/// </summary>
	static void OnSentenceChanged(BindableObject bindable, object oldValue, object newValue)
	{
		if (bindable is not Entry entry)
			return;
		if ((bool)newValue)
		{
			// Setting the flag replaces any keyboard already set on the Entry.
			entry.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeSentence);
			// Setting true twice subscribes the handler twice. Setting false removes one
			// subscription.
			entry.Unfocused += OnSentenceUnfocused;
		}
		else
			entry.Unfocused -= OnSentenceUnfocused;
	}

	static void OnSentenceUnfocused(object? sender, FocusEventArgs e)
	{
		if (sender is not Entry entry)
			return;
		var text = CapitalizeSentence(entry.Text);
		// Text is written back only when it changed, so an unchanged field raises no TextChanged
		// event.
		if (!string.Equals(text, entry.Text, StringComparison.Ordinal))
			entry.Text = text;
	}

	/// <summary>Makes the line's first letter a capital and leaves the rest untouched.</summary>
	public static string CapitalizeSentence(string? text)
	{
		// Null comes back as an empty string, and an empty string comes back as it is.
		if (string.IsNullOrEmpty(text)) return text ?? "";
		var chars = text.ToCharArray();
		for (var i = 0; i < chars.Length; i++)
		{
			// Leading digits and punctuation are skipped, so "2nd leg" becomes "2nd Leg" in word
			// mode, but in sentence mode the first letter found anywhere is raised.
			if (char.IsLetter(chars[i]))
			{
				// The current culture decides the capital form, so results can differ by device
				// language.
				chars[i] = char.ToUpper(chars[i], CultureInfo.CurrentCulture);
				break;
			}
		}
		return new string(chars);
	}

	static void OnWordsChanged(BindableObject bindable, object oldValue, object newValue)
	{
		if (bindable is not Entry entry)
			return;
		if ((bool)newValue)
		{
			entry.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeWord);
			entry.Unfocused += OnUnfocused;
		}
		else
			entry.Unfocused -= OnUnfocused;
	}

	static void OnUnfocused(object? sender, FocusEventArgs e)
	{
		if (sender is not Entry entry)
			return;
		var text = CapitalizeWords(entry.Text);
		if (!string.Equals(text, entry.Text, StringComparison.Ordinal))
			entry.Text = text;
	}

	/// <summary>
	/// Capitalises the first letter of each wholly lowercase word. Words are
	/// separated by whitespace.
	/// </summary>
	public static string CapitalizeWords(string? text)
	{
		if (string.IsNullOrEmpty(text)) return text ?? "";

		// A word that already has an uppercase letter was cased on purpose
		// (McLaren, iPhone, Hans-Peter, ACME Ltd), so it is left alone. Only wholly
		// lowercase words get their first letter made a capital; the rest of each
		// word is untouched.
		var result = new StringBuilder(text.Length);
		var i = 0;
		while (i < text.Length)
		{
			// Whitespace is copied through unchanged, so runs of spaces and line breaks survive.
			if (char.IsWhiteSpace(text[i]))
			{
				result.Append(text[i]);
				i++;
				continue;
			}
			int start = i;
			while (i < text.Length && !char.IsWhiteSpace(text[i]))
				i++;
			result.Append(CapWord(text, start, i));
		}
		return result.ToString();
	}

	static string CapWord(string text, int start, int end)
	{
		// Any uppercase letter anywhere in the word, e.g. "McLaren" or "ACME", returns the word
		// untouched.
		for (int j = start; j < end; j++)
			if (char.IsUpper(text[j]))
				return text[start..end];

		var chars = text[start..end].ToCharArray();
		for (var k = 0; k < chars.Length; k++)
		{
			// Only the first letter is raised. For "o'neil" this gives "O'neil", since the letter
			// after the apostrophe is part of the same word.
			if (char.IsLetter(chars[k]))
			{
				chars[k] = char.ToUpper(chars[k], CultureInfo.CurrentCulture);
				break;
			}
		}
		return new string(chars);
	}
}
