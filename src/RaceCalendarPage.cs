/*
 * Builds in code the data template used for each upcoming race card. Every label and the date
 * badge bind to properties of the race item in the card's binding context, while the buttons call
 * page click handlers that are shared by all cards. Local helpers look up resources (the page
 * first, then the application), make icons, captions, icon-and-text rows and buttons with a drawn
 * face. The card is a frame holding a vertical stack: a summary grid with the badge and details, a
 * two-column row of crew actions, then a three-column row of race actions.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SyneVan;

public partial class RaceCalendarPage : ContentPage
{
    /// <summary>The card shown for each upcoming race: date badge, name, start,
    /// venue, club, starts and crew availability, with the availability, entry,
    /// start, edit and delete actions underneath.</summary>
    private DataTemplate CreateUpcomingRaceTemplate() => new DataTemplate(() =>
    {
        // Checks the page's own dictionary first, so a page entry overrides an application entry
        // with the same key; returns null when neither has the key or there is no current
        // application.
        object LookupResource(string key)
        {
            if (Resources.TryGetValue(key, out var local)) return local;
            return Application.Current != null
                && Application.Current.Resources.TryGetValue(key, out var shared)
                ? shared : null;
        }

        IconView Icon(MenuIcon icon, double size, string tint)
        {
            var view = new IconView();
            view.SetValue(IconView.IconProperty, icon);
            view.SetValue(IconView.SizeProperty, size);
            view.SetValue(IconView.TintProperty, tint);
            return view;
        }

        // Binds Text to textPath on the race item; if "Caption" is not found the cast yields a
        // null style and the label keeps its defaults.
        Label Caption(string textPath)
        {
            var label = new Label();
            label.SetBinding(Label.TextProperty, textPath);
            label.Style = (Style)LookupResource("Caption");
            return label;
        }

        // Makes an auto-width icon in column 0 and wrapping text filling column 1. A null
        // visiblePath leaves the row visible; otherwise IsVisible follows that flag, so the venue
        // row disappears when HasWhere is false.
        Grid SummaryRow(MenuIcon icon, string textPath, string visiblePath)
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 8
            };
            if (visiblePath != null)
                row.SetBinding(IsVisibleProperty, visiblePath);
            var iconView = Icon(icon, 15, "BrandMuted");
            Grid.SetColumn(iconView, 0);
            row.Children.Add(iconView);
            var text = Caption(textPath);
            Grid.SetColumn(text, 1);
            text.LineBreakMode = LineBreakMode.WordWrap;
            row.Children.Add(text);
            return row;
        }

        // The button supplies the tap, the style and the fixed 36-unit height. Its Text stays set
        // but transparent, so it is still used when the button is measured while the face draws
        // the visible content.
        Grid OverlayButton(string text, string styleKey, EventHandler clicked,
            MenuIcon icon, double iconSize, string tint)
        {
            var cell = new Grid();
            var button = new Button
            {
                Text = text,
                TextColor = Colors.Transparent
            };
            button.Clicked += clicked;
            // A null styleKey keeps the button's default style, which the Start button relies on.
            if (styleKey != null)
                button.Style = (Style)LookupResource(styleKey);
            // The unboxing cast needs "FontSizeLabel" to resolve to a double; a missing key gives
            // null and the cast throws.
            button.FontSize = (double)LookupResource("FontSizeLabel");
            button.Padding = new Thickness(10, 6);
            button.HeightRequest = 36;
            button.MinimumHeightRequest = 36;
            cell.Children.Add(button);

            // The visible face sits over a transparent-text button so the tap
            // still lands on the button.
            var face = new HorizontalStackLayout
            {
                Spacing = 8,
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            face.Children.Add(Icon(icon, iconSize, tint));
            var label = new Label
            {
                Text = text,
                FontFamily = "OpenSansSemibold",
                FontSize = (double)LookupResource("FontSizeLabel")
            };
            // tint is a resource key here, so the label colour follows later changes to that
            // resource; the same key also goes to the icon.
            label.SetDynamicResource(Label.TextColorProperty, tint);
            label.VerticalOptions = LayoutOptions.Center;
            face.Children.Add(label);
            cell.Children.Add(face);
            return cell;
        }

        // Border and background are dynamic resources, so replacing BrandStroke or BrandSurface at
        // run time recolours cards already on screen.
        var card = new Frame
        {
            Padding = new Thickness(12),
            HasShadow = false
        };
        card.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "BrandStroke");
        card.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurface");
        card.CornerRadius = 12;

        var body = new VerticalStackLayout { Spacing = 6 };

        var summary = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 12
        };
        var dateBadge = new ContentView();
        Grid.SetColumn(dateBadge, 0);
        // The badge view comes from the race item's DateBadge property and is not built here.
        dateBadge.SetBinding(ContentView.ContentProperty, "DateBadge");
        // Start keeps the badge at the top when the details column is taller than it.
        dateBadge.VerticalOptions = LayoutOptions.Start;
        summary.Children.Add(dateBadge);

        var details = new VerticalStackLayout { Spacing = 4 };
        Grid.SetColumn(details, 1);
        var name = new Label();
        name.SetBinding(Label.TextProperty, "Name");
        name.FontFamily = "OpenSansSemibold";
        name.FontSize = (double)LookupResource("FontSizeBody");
        details.Children.Add(name);
        details.Children.Add(SummaryRow(MenuIcon.Clock, "StartSummary", null));
        details.Children.Add(SummaryRow(MenuIcon.Pin, "WhereSummary", "HasWhere"));
        details.Children.Add(SummaryRow(MenuIcon.Flag, "ClubSummary", "HasClub"));

        // The starts line hides through HasStarts like the summary rows, but has no icon.
        var starts = Caption("StartsSummary");
        starts.LineBreakMode = LineBreakMode.WordWrap;
        starts.SetBinding(IsVisibleProperty, "HasStarts");
        details.Children.Add(starts);

        // Availability text is always shown, smaller than the other captions and coloured with the
        // BrandTeal resource.
        var availability = Caption("AvailabilitySummary");
        availability.FontSize = (double)LookupResource("FontSizeMicro");
        availability.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
        details.Children.Add(availability);

        summary.Children.Add(details);
        body.Children.Add(summary);

        // Two star columns share the width equally between Availability and Race entry.
        var crewActions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8
        };
        var availabilityCell = OverlayButton("Availability", "TintButtonMagenta",
            OnAvailabilityClicked, MenuIcon.Crew, 16, "BrandOffWhite");
        Grid.SetColumn(availabilityCell, 0);
        crewActions.Children.Add(availabilityCell);
        var entryCell = OverlayButton("Race entry", "TintButtonGreen",
            OnRaceEntryClicked, MenuIcon.Fleet, 16, "BrandOffWhite");
        Grid.SetColumn(entryCell, 1);
        crewActions.Children.Add(entryCell);
        body.Children.Add(crewActions);

        // Three equal star columns hold Start, edit and delete, so each gets a third of the width.
        var raceActions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8
        };
        // Start has no style key, so it uses the default button look, and its face is tinted with
        // the OnAccent resource.
        var startCell = OverlayButton("Start", null,
            OnStartUpcomingClicked, MenuIcon.Play, 14, "OnAccent");
        Grid.SetColumn(startCell, 0);
        raceActions.Children.Add(startCell);

        var edit = new ActionButton { Kind = ActionButton.ActionKind.Edit };
        Grid.SetColumn(edit, 1);
        edit.Clicked += OnEditUpcomingClicked;
        // Compact is set on both the edit and the delete button so they fit their narrow
        // third-width columns.
        edit.Compact = true;
        raceActions.Children.Add(edit);

        var delete = new ActionButton { Kind = ActionButton.ActionKind.Delete };
        Grid.SetColumn(delete, 2);
        delete.Clicked += OnDeleteUpcomingClicked;
        delete.Compact = true;
        raceActions.Children.Add(delete);

        body.Children.Add(raceActions);

        // The frame is the template's root view, and a new one is made for each item.
        card.Content = body;
        return card;
    });
}
