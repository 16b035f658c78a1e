/*
 * Builds a suggestion card entirely in code: a bold name, a detail caption shown only when
 * HasDetail is true, a suggested-line caption, and Invite and Dismiss buttons wired to the page's
 * handlers. The labels bind by property name, so they read from whatever item becomes the card's
 * binding context. Styles and font size come through LookupResource.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class EditCrewPage : ContentPage
{
    /// <summary>
    /// Each call returns a new Frame, so every card gets its own view tree and bindings.
    /// </summary>
    private object LoadSuggestionTemplate()
    {
        var card = new Frame
        {
            Style = LookupResource("Card") as Style,
            Padding = new Thickness(12)
        };

        var stack = new VerticalStackLayout { Spacing = 4 };

        var nameLabel = new Label { FontFamily = "OpenSansSemibold" };
        nameLabel.SetBinding(Label.TextProperty, "DisplayName");
        stack.Children.Add(nameLabel);

        var detailLabel = new Label();
        detailLabel.SetBinding(Label.TextProperty, "DetailLine");
        // Binding IsVisible to HasDetail removes the empty detail caption from the layout instead
        // of leaving a blank line.
        detailLabel.SetBinding(VisualElement.IsVisibleProperty, "HasDetail");
        detailLabel.Style = LookupResource("Caption") as Style;
        detailLabel.LineBreakMode = LineBreakMode.WordWrap;
        stack.Children.Add(detailLabel);

        var suggestedLabel = new Label();
        suggestedLabel.SetBinding(Label.TextProperty, "SuggestedLine");
        suggestedLabel.Style = LookupResource("Caption") as Style;
        stack.Children.Add(suggestedLabel);

        // Two star columns split the width equally between the two buttons.
        var buttons = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8,
            Margin = new Thickness(0, 6, 0, 0)
        };

        var inviteButton = new Button { Text = "Invite" };
        Grid.SetColumn(inviteButton, 0);
        inviteButton.Clicked += OnInviteSuggestionClicked;
        inviteButton.Style = LookupResource("SecondaryButton") as Style;
        // The unboxing cast needs FontSizeCaption to resolve to a double, unlike the Style
        // lookups, where "as" accepts a missing key.
        inviteButton.FontSize = (double)LookupResource("FontSizeCaption");
        inviteButton.Padding = new Thickness(6, 6);
        inviteButton.HeightRequest = 34;
        inviteButton.MinimumHeightRequest = 34;
        buttons.Children.Add(inviteButton);

        var dismissButton = new Button { Text = "Dismiss" };
        Grid.SetColumn(dismissButton, 1);
        dismissButton.Clicked += OnDismissSuggestionClicked;
        dismissButton.Style = LookupResource("SecondaryButton") as Style;
        dismissButton.FontSize = (double)LookupResource("FontSizeCaption");
        dismissButton.Padding = new Thickness(6, 6);
        dismissButton.HeightRequest = 34;
        dismissButton.MinimumHeightRequest = 34;
        buttons.Children.Add(dismissButton);

        stack.Children.Add(buttons);
        card.Content = stack;
        return card;
    }

    /// <summary>
    /// Page resources are searched first, so a page key overrides an application key of the same
    /// name; null means neither has it.
    /// </summary>
    private object LookupResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }
}
