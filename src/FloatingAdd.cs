using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System.Collections;

namespace SyneVan
{
    /// <summary>
    /// Moves a page's <c>+ Add</c> button into a round button floating at the bottom right,
    /// above the page's own content.
    /// </summary>
    /// <remarks>
    /// The existing button is lifted out whole rather than a second one added, so its text,
    /// command and bindings keep working. The floating button follows the original's
    /// visibility, and the page's scrolled content gets extra bottom padding so the button does
    /// not cover the last field.
    /// </remarks>
    internal static class FloatingAdd
    {
        /// <summary>Marks the content root this helper wrapped, so a second call on the same
        /// page exits at once.</summary>
        private sealed class FabHost : Grid { }
        /// <summary>
        /// Marks the round wrapper. A button already inside one shows it has been moved.
        /// </summary>
        private sealed class FabButton : Grid { }

        private const double Diameter = 56;
        private const double EdgeMargin = 16;
        /// <summary>
        /// A clearance of 72 (56 + 16) lets the last field scroll clear of the button and its
        /// margin.
        /// </summary>
        private const double Clearance = Diameter + EdgeMargin;

        private const double GlyphSize = 24;

        /// <summary>
        /// Long enough that the form card's visibility binding has resolved before it is
        /// scrolled into view.
        /// </summary>
        private const int SettleMilliseconds = 150;

        public static void Attach(ContentPage page, Button addButton, View? formCard = null)
        {
        try
        {
            // Both guards make a repeated call a no-op instead of wrapping twice.
            if (page.Content is FabHost) return;
            if (addButton.Parent is FabButton) return;

            var content = page.Content;
            if (content == null) return;
            if (addButton.Parent is not Layout oldParent) return;
            var index = oldParent.Children.IndexOf(addButton);
            // A button that is not a direct child of a Layout is left in place.
            if (index < 0) return;

            // Without the app's floating button style there is nothing to draw the button with,
            // so the page is left as it is.
            Style? fabStyle = null;
            if (Application.Current?.Resources.TryGetValue("FloatingAddButton", out var declared) == true
                && declared is Style s)
                fabStyle = s;
            if (fabStyle == null) return;

            // The button is removed only after every check has passed. Any early return before
            // this point leaves the page untouched.
            oldParent.Children.RemoveAt(index);

            var fab = new FabButton
            {
                WidthRequest = Diameter,
                HeightRequest = Diameter,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 0, EdgeMargin, EdgeMargin),
            };
            try
            {
            // The glyph is added after the button so it draws on top. The transparent text set
            // below leaves only the glyph visible.
            fab.Children.Add(addButton);
            fab.Children.Add(IconDecor.Glyph(MenuIcon.Plus, GlyphSize, "OnAccent"));
            // Binding to the button's own IsVisible hides the whole round along with it.
            fab.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsVisible", source: addButton));

            ReserveClearance(content);

            // The content is detached before it is added to the host, since a view can have only
            // one parent.
            page.Content = null;
            var host = new FabHost();
            host.Add(content, 0, 0);
            // Both the content and the button sit in cell 0,0. The later-added button overlays the
            // content, and its End options pin it bottom right.
            host.Add(fab, 0, 0);
            page.Content = host;
            }
            catch
            {
                // Put the original page back rather than leave an empty button shell behind.
                Restore(page, content, addButton, fab, oldParent, index);
                // The exception is rethrown after the page is restored. The outer catch then logs
                // it.
                throw;
            }

            addButton.Style = fabStyle;
            addButton.TextColor = Colors.Transparent;
            addButton.Margin = new Thickness(0);
            addButton.HorizontalOptions = LayoutOptions.Fill;
            addButton.VerticalOptions = LayoutOptions.Fill;
            addButton.WidthRequest = Diameter;
            addButton.HeightRequest = Diameter;
            // Half the diameter (28) gives a full circle.
            addButton.CornerRadius = (int)(Diameter / 2);
            ReadOnlyLock.SetHide(addButton, true);

            // The form the button opens may sit below the fold, so it is scrolled into view.
            if (formCard != null)
            {
                var card = formCard;
                // Each call adds a new handler. The guards at the top keep this to once per
                // button.
                addButton.Clicked += async (_, _) => await RevealAsync(card);
            }
        }
        catch (Exception ex)
        {
            CrashLog.Record("Floating add", ex);
        }
        }

        private static async Task RevealAsync(View formCard)
        {
            try
            {
                await Task.Delay(SettleMilliseconds);
                // The card stays hidden if the click did not open it, and then no scroll happens.
                if (!formCard.IsVisible) return;

                Element? ancestor = formCard;
                // Walks up the parents to the nearest ScrollView. If there is none, nothing is
                // scrolled.
                while (ancestor != null && ancestor is not ScrollView)
                    ancestor = ancestor.Parent;
                if (ancestor is ScrollView scroll)
                    await scroll.ScrollToAsync(formCard, ScrollToPosition.Start, animated: false);
            }
            catch (Exception ex)
            {
                CrashLog.Record("Floating add scroll", ex);
            }
        }

        private static void ReserveClearance(Element content)
        {
            var scroll = FindScroll(content);
            // Only the first ScrollView found, depth first, is padded, and only when its content
            // is a Layout.
            if (scroll?.Content is not Layout layout) return;

            var p = layout.Padding;
            layout.Padding = new Thickness(p.Left, p.Top, p.Right, p.Bottom + Clearance);
        }

        private static ScrollView? FindScroll(Element element)
        {
            if (element is ScrollView scroll) return scroll;
            foreach (var child in ChildrenOf(element))
            {
                var found = FindScroll(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// ContentView and Border both answer to Content but share no interface that exposes
        /// it, so the two shapes are tested directly; a layout yields its children.
        /// </summary>
        private static IEnumerable<Element> ChildrenOf(Element element)
        {
            if (element is ContentView holder && holder.Content is Element inner) yield return inner;
            if (element is Border border && border.Content is Element inner2) yield return inner2;
            if (element is Layout layout)
                foreach (var child in layout.Children)
                    if (child is Element e) yield return e;
        }

        /// <summary>
        /// Put the page back the way it was, each step on its own so a failure early enough to
        /// leave nothing to undo still fails cleanly rather than throwing on top of the original.
        /// </summary>
        private static void Restore(ContentPage page, View original, Button button, Grid fab, Layout oldParent, int oldIndex)
        {
            try { fab.Clear(); } catch { }
            try
            {
                // The host is ours and must not stay on the page.
                if (page.Content is FabHost host2)
                {
                    host2.Clear();
                    page.Content = null;
                }
                // Original content is put back only when nothing else is there. Content set by
                // someone else is not overwritten.
                if (page.Content == null) page.Content = original;
            }
            catch { }
            try
            {
                if (button.Parent == null)
                    oldParent.Children.Insert(Math.Min(oldIndex, oldParent.Children.Count), button);
            }
            catch { }
        }
    }
}
