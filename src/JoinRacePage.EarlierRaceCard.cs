/*
 * Builds, in code, the visual tree for one earlier-race entry: a bordered frame around a
 * two-column grid, with stacked labels on the left and a chevron icon on the right.
 * LoadDataTemplate creates new views on each call and binds them by property name (Title, When,
 * Detail, HasDetail) to whatever binding context the frame receives. FindResource supplies the
 * Caption style, checking root's resources before the application's. Taps anywhere on the frame go
 * to root's OnRaceTapped handler.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyneVan
{
    public partial class JoinRacePage : ContentPage
    {
        private sealed partial class EarlierTemplate
        {
            internal object LoadDataTemplate()
            {
                var raceLabel = new Label()
                {
                    FontFamily = "OpenSansSemibold",
                    LineBreakMode = global::Microsoft.Maui.LineBreakMode.WordWrap
                };

                raceLabel.SetBinding(Label.TextProperty, "Title");

                var body = new Label()
                {
                    LineBreakMode = global::Microsoft.Maui.LineBreakMode.WordWrap
                };

                body.SetBinding(Label.TextProperty, "When");
                // If Caption is found in neither dictionary, or is not a Style, this assigns null
                // and the label keeps its default look.
                body.Style = FindResource("Caption") as Style;

                var detailLabel = new Label()
                {
                    LineBreakMode = global::Microsoft.Maui.LineBreakMode.WordWrap
                };

                detailLabel.SetBinding(Label.TextProperty, "Detail");
                detailLabel.Style = FindResource("Caption") as Style;
                // When HasDetail is false the label is hidden and takes no space in the stack.
                detailLabel.SetBinding(VisualElement.IsVisibleProperty, "HasDetail");

                var textBlock = new VerticalStackLayout()
                {
                    Spacing = 2.0
                };

                // Column 0 is the Star column, so the text fills the width the icon leaves and
                // wraps within it.
                textBlock.SetValue(Grid.ColumnProperty, 0);
                textBlock.Add(raceLabel);
                textBlock.Add(body);
                textBlock.Add(detailLabel);

                var menuIcon = new IconView();
                menuIcon.SetValue(Grid.ColumnProperty, 1);
                menuIcon.SetValue(IconView.IconProperty, MenuIcon.Chevron);
                menuIcon.SetValue(IconView.TintProperty, "BrandMuted");
                menuIcon.SetValue(View.VerticalOptionsProperty, global::Microsoft.Maui.Controls.LayoutOptions.Center);

                var content = new Grid()
                {
                    ColumnSpacing = 10.0
                };
                content.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new Microsoft.Maui.GridLength(1, Microsoft.Maui.GridUnitType.Star)
                });
                // The Auto column sizes to the icon, keeping it at the right edge.
                content.ColumnDefinitions.Add(new ColumnDefinition(new Microsoft.Maui.GridLength(1, Microsoft.Maui.GridUnitType.Auto)));
                content.Add(textBlock);
                content.Add(menuIcon);

                var frame = new Frame()
                {
                    Content = content,
                    Padding = 12.0,
                    HasShadow = false
                };

                // Dynamic resources let the border and background follow later changes to these
                // resource keys.
                frame.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "BrandStroke");
                frame.SetDynamicResource(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, "BrandSurface");
                var tapGestureRecognizer = new TapGestureRecognizer();
                // Each built frame gets its own recognizer wired to the same handler on root.
                tapGestureRecognizer.Tapped += root.OnRaceTapped;
                frame.GestureRecognizers.Add(tapGestureRecognizer);

                return frame;
            }

            object FindResource(string key)
            {
                // Checking root first lets a page-level key override an application-level one.
                if (root.Resources.TryGetValue(key, out var value))
                    return value;
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                    return value;
                return null;
            }
        }
    }
}
