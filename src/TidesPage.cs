/*
 * Builds a tide list card in code: a styled frame holding a three-column grid with a kind label,
 * stacked time and detail text, and a delete button. Every visible value comes from bindings
 * against the BindingContext the card receives, so one layout serves any item exposing those
 * property names. Styles are looked up by key, page resources first.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace SyneVan
{
    public partial class TidesPage : ContentPage
    {
        private object CreateTideCard()
        {
            var frame = new Frame
            {
                Style = LookupStyle("Card"),
                Margin = new Thickness(0, 0, 0, 8)
            };
            frame.SetBinding(VisualElement.BackgroundColorProperty, new Binding("CardColor"));
            frame.SetBinding(Microsoft.Maui.Controls.Frame.BorderColorProperty, new Binding("EdgeColor"));

            // Auto columns size to the kind label and the delete button, and the star column gives
            // the remaining width to the text stack.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };

            var kindLabel = new Label
            {
                FontFamily = "OpenSansSemibold",
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(kindLabel, 0);
            kindLabel.SetBinding(Label.TextProperty, new Binding("KindLabel"));
            kindLabel.SetBinding(Label.TextColorProperty, new Binding("KindColor"));
            grid.Children.Add(kindLabel);

            var textStack = new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Spacing = 2
            };
            Grid.SetColumn(textStack, 1);

            var whenLabel = new Label();
            whenLabel.SetBinding(Label.TextProperty, new Binding("WhenLabel"));
            textStack.Children.Add(whenLabel);

            var detailLabel = new Label
            {
                Style = LookupStyle("Caption")
            };
            detailLabel.SetBinding(Label.TextProperty, new Binding("DetailLabel"));
            // The caption takes space only when HasDetail is true, so cards without detail show a
            // single line of text.
            detailLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasDetail"));
            textStack.Children.Add(detailLabel);

            grid.Children.Add(textStack);

            var deleteButton = new ActionButton();
            deleteButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Delete);
            Grid.SetColumn(deleteButton, 2);
            deleteButton.Clicked += OnDeleteClicked;
            // The Clicked handler stays attached, but the button is hidden for items whose CanEdit
            // is false.
            deleteButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanEdit"));
            grid.Children.Add(deleteButton);

            frame.Content = grid;
            return frame;
        }

        private Style? LookupStyle(string key)
        {
            // Page resources are checked before application ones, so a page can override a shared
            // style under the same key.
            if (Resources.TryGetValue(key, out var local))
                return local as Style;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var shared))
                return shared as Style;
            // With no match, null leaves the element without that style.
            return null;
        }
    }
}
