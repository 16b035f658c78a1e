/*
 * Builds the card for one race round on the mark ping page in code, and looks up its styles and
 * sizes in resource dictionaries. CreateRoundCard stacks a header (title, collapse and delete
 * buttons) above a body of boats and standings. Every changing value comes from a binding by
 * property name, so the card shows whatever binding context it is given. Styles and font sizes go
 * through RoundCardResource, which searches the page's resources before the application's.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyneVan;

/// <summary>
/// Mark ping page: each round is shown as a card with its boats and standings.
/// </summary>
public partial class MarkPingPage : ContentPage
{
    /// <summary>
    /// Returns the finished Frame typed as object. None of the bindings set a source, so they
    /// resolve against the Frame's BindingContext, whether inherited or set by the caller.
    /// </summary>
    object CreateRoundCard()
    {
        // The `as Style` casts give null when a key is missing or holds another type, and the
        // control then keeps its default look.
        var card = new Frame
        {
            Style = RoundCardResource("Card") as Style
        };

        var cardStack = new VerticalStackLayout { Spacing = 10 };

        // Header: round name, creation time, collapse and delete buttons.
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };

        // Zero spacing keeps the round name and its creation caption tight together in the star
        // column, which takes the width the two Auto button columns leave.
        var titleStack = new VerticalStackLayout { Spacing = 0 };
        Grid.SetColumn(titleStack, 0);

        // This cast needs the key to resolve to a boxed double. A missing key returns null, and
        // unboxing null throws, so the card cannot be built.
        var nameLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = (double)RoundCardResource("FontSizeBodyLg")
        };
        nameLabel.SetBinding(Label.TextProperty, "Name");
        titleStack.Children.Add(nameLabel);

        var createdLabel = new Label
        {
            Style = RoundCardResource("Caption") as Style
        };
        createdLabel.SetBinding(Label.TextProperty, "CreatedLabel");
        titleStack.Children.Add(createdLabel);

        header.Children.Add(titleStack);

        // Setting MinimumHeightRequest locally as well keeps the button a fixed 30 by 30 square,
        // because local values override any minimum from the style.
        var collapseButton = new Button
        {
            Style = RoundCardResource("SecondaryButton") as Style,
            Padding = new Thickness(0),
            WidthRequest = 30,
            HeightRequest = 30,
            MinimumHeightRequest = 30
        };
        Grid.SetColumn(collapseButton, 1);
        // The glyph changes only when the bound CollapseGlyph raises a change notification. The
        // click handler itself does not set the text.
        collapseButton.SetBinding(Button.TextProperty, "CollapseGlyph");
        collapseButton.Clicked += OnToggleCollapseClicked;
        header.Children.Add(collapseButton);

        // Kind, icon-only and compact mode are set as bindable property values rather than through
        // bindings, so they stay fixed for the card's life.
        var deleteButton = new ActionButton();
        deleteButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Delete);
        deleteButton.SetValue(ActionButton.IconOnlyProperty, true);
        deleteButton.SetValue(ActionButton.CompactProperty, true);
        Grid.SetColumn(deleteButton, 2);
        deleteButton.Clicked += OnDeleteRoundClicked;
        header.Children.Add(deleteButton);

        cardStack.Children.Add(header);

        // Body: boats and standings, shown while the card is expanded.
        var content = new VerticalStackLayout { Spacing = 10 };
        // Only the body is hidden. The header stays visible, so the collapse button can always
        // expand the card again.
        content.SetBinding(VisualElement.IsVisibleProperty, "ShowContent");

        var boatsHeader = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var boatsLabel = new Label
        {
            Text = "BOATS",
            Style = RoundCardResource("SectionHeader") as Style,
            Margin = new Thickness(0, 4, 0, 0),
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(boatsLabel, 0);
        boatsHeader.Children.Add(boatsLabel);

        var boatsToggleButton = new Button
        {
            Style = RoundCardResource("SecondaryButton") as Style,
            FontSize = (double)RoundCardResource("FontSizeCaption"),
            Padding = new Thickness(10, 4),
            HeightRequest = 30,
            MinimumHeightRequest = 30,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.End
        };
        Grid.SetColumn(boatsToggleButton, 1);
        boatsToggleButton.SetBinding(Button.TextProperty, "BoatsToggleLabel");
        boatsToggleButton.Clicked += OnToggleBoatsClicked;
        boatsHeader.Children.Add(boatsToggleButton);

        content.Children.Add(boatsHeader);

        var noBoatsHint = new Label
        {
            Text = "No boats ticked \"In race\" — tick some on the Race Entry page.",
            Style = RoundCardResource("Caption") as Style,
            LineBreakMode = LineBreakMode.WordWrap
        };
        // The hint and the boats list have separate visibility bindings, so the bound model
        // decides whether they exclude each other.
        noBoatsHint.SetBinding(VisualElement.IsVisibleProperty, "ShowNoCompetitorsHint");
        content.Children.Add(noBoatsHint);

        var boatsList = new VerticalStackLayout { Spacing = 6 };
        boatsList.SetBinding(BindableLayout.ItemsSourceProperty, "Boats");
        // Unlike the styles, the row template is read with the page's own Resources indexer, not
        // through RoundCardResource, so it must be defined on the page itself.
        boatsList.SetBinding(VisualElement.IsVisibleProperty, "ShowBoatsList");
        // Each boat row is the page's PingRowTemplate and inherits the boat item as its binding
        // context.
        BindableLayout.SetItemTemplate(boatsList, (DataTemplate)Resources["PingRowTemplate"]);
        content.Children.Add(boatsList);

        var standingsHeader = new HorizontalStackLayout { Spacing = 8 };

        // The podium icon has no visibility binding, so it stays on screen when ShowStandings
        // hides the title and list.
        var podiumIcon = new IconView
        {
            VerticalOptions = LayoutOptions.Center
        };
        podiumIcon.SetValue(IconView.IconProperty, MenuIcon.Podium);
        standingsHeader.Children.Add(podiumIcon);

        var standingsTitle = new Label
        {
            Style = RoundCardResource("SectionHeader") as Style,
            Margin = new Thickness(0, 4, 0, 0)
        };
        standingsTitle.SetBinding(Label.TextProperty, "StandingsTitle");
        standingsTitle.SetBinding(VisualElement.IsVisibleProperty, "ShowStandings");
        standingsHeader.Children.Add(standingsTitle);

        content.Children.Add(standingsHeader);

        var standingsList = new VerticalStackLayout { Spacing = 4 };
        standingsList.SetBinding(BindableLayout.ItemsSourceProperty, "Standings");
        // The standings title and list share ShowStandings, so they appear and disappear together.
        standingsList.SetBinding(VisualElement.IsVisibleProperty, "ShowStandings");
        // Each standing row is built by StandingRowTemplate: its text, then its delta.
        BindableLayout.SetItemTemplate(standingsList, StandingRowTemplate());
        content.Children.Add(standingsList);

        cardStack.Children.Add(content);

        card.Content = cardStack;
        return card;
    }

    /// <summary>
    /// The page's dictionary is searched first, so a key defined there shadows the same key at
    /// application level. Null comes back when neither has the key.
    /// </summary>
    object RoundCardResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // The null check covers the case where no Application is current, and the lookup then
        // falls through to null.
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }
}
