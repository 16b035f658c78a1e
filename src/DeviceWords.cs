using System.Text.RegularExpressions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace SyneVan;

/// <summary>
/// Calls the device by the right name when it isn't a phone: "your phone" / "this phone" in a
/// user-facing sentence becomes "your tablet" or "this computer". The decision is the device
/// idiom; on a phone every string is left as it is. "phone number" is never touched.
/// </summary>
static class DeviceWords
{
    /// <summary>
    /// Word boundaries and the lookahead keep "phone number" and longer words untouched; the match
    /// is case-insensitive, so "Your Phone" is caught too.
    /// </summary>
    static readonly Regex SelfPhrase = new(
        @"\b(this|your) phone(?! number)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>What the device is called, for building new sentences: phone, tablet or
    /// computer.</summary>
    internal static string Noun => NounFor(DeviceInfo.Idiom);

    /// <summary>
    /// Every idiom other than tablet or desktop, including unknown and watch, counts as a phone and
    /// leaves text unchanged.
    /// </summary>
    internal static string NounFor(DeviceIdiom idiom) =>
        idiom == DeviceIdiom.Tablet ? "tablet"
        : idiom == DeviceIdiom.Desktop ? "computer"
        : "phone";

    internal static string Fix(string text) => FixFor(text, DeviceInfo.Idiom);

    internal static string FixFor(string text, DeviceIdiom idiom)
    {
        // Null comes back as an empty string, so callers never get null from here.
        if (string.IsNullOrEmpty(text))
            return text ?? "";

        var noun = NounFor(idiom);
        if (noun == "phone")
            return text;

        // Only the last five characters are swapped, so the matched "this"/"your" keeps its
        // casing: "Your phone" becomes "Your tablet".
        return SelfPhrase.Replace(text, m =>
            m.Value[..^"phone".Length] + noun);
    }

    /// <summary>Bind-time pass over one page's content: fixes the text of every label and
    /// button that shares the page's binding context. Item templates are left alone.</summary>
    internal static void ApplyTo(Element root)
    {
        try
        {
            // Noun reads the current device, not a passed idiom, so this pass cannot be tested for
            // another device.
            if (root is null || Noun == "phone")
                return;                               // phone — every string already reads true

            var pageContext = root.BindingContext;
            Walk(root, pageContext);
        }
        catch (Exception ex)
        {
            CrashLog.Record("Device words", ex);      // cosmetic — a wrong sentence is less than a crash
        }
    }

    static void Walk(Element element, object? pageContext)
    {
        if (element is ItemsView)                     // an identity per ITEM, not per line
            return;

        if (element is Layout bindable && BindableLayout.GetItemsSource(bindable) is not null)
            return;                                   // ItemTemplate identity, likewise

        switch (element)
        {
            // Only labels whose binding context is the page's own are fixed; a label in a nested
            // context is assumed to show per-item data and is skipped.
            case Label label when ReferenceEquals(label.BindingContext, pageContext)
                               && !string.IsNullOrEmpty(label.Text):
                {
                    var fixed_ = Fix(label.Text);
                    // Assigning only on change avoids a needless property-changed notification and
                    // re-layout.
                    if (fixed_ != label.Text)
                        label.Text = fixed_;
                    break;
                }
            case Button button when ReferenceEquals(button.BindingContext, pageContext)
                                 && !string.IsNullOrEmpty(button.Text):
                {
                    var fixed_ = Fix(button.Text);
                    if (fixed_ != button.Text)
                        button.Text = fixed_;
                    break;
                }
        }

        // The children are copied first so that setting Text cannot change the collection while it
        // is being walked.
        foreach (var child in element.LogicalChildren.OfType<Element>().ToList())
            Walk(child, pageContext);
    }
}
