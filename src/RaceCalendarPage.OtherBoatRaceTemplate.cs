/*
 * Builds one tappable card for an item: the bound Title and Detail stack in a stretching left
 * column, the bound BoatName sits in a content-sized right column, and a bordered Frame styled
 * from app resources wraps them. Taps go to OnOtherBoatRaceTapped.
 */
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class RaceCalendarPage : ContentPage
{
    object LoadOtherBoatRaceTemplate()
    {
        var titleLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            LineBreakMode = LineBreakMode.TailTruncation
        };
        // The path resolves against the BindingContext the card inherits, so that item must expose
        // Title, Detail and BoatName.
        titleLabel.SetBinding(Label.TextProperty, "Title");

        var detailLabel = new Label();
        detailLabel.SetBinding(Label.TextProperty, "Detail");
        detailLabel.Style = (Style?)FindStaticResource("Caption");
        detailLabel.LineBreakMode = LineBreakMode.TailTruncation;

        var textStack = new VerticalStackLayout
        {
            Spacing = 2.0
        };
        Grid.SetColumn(textStack, 0);
        textStack.Children.Add(titleLabel);
        textStack.Children.Add(detailLabel);

        var boatNameLabel = new Label();
        Grid.SetColumn(boatNameLabel, 1);
        boatNameLabel.SetBinding(Label.TextProperty, "BoatName");
        boatNameLabel.FontFamily = "OpenSansSemibold";
        // The unboxing cast needs the resource to hold a double; a missing entry or another type
        // throws here.
        boatNameLabel.FontSize = (double)FindStaticResource("FontSizeMicro")!;
        // A dynamic resource refreshes if the BrandTeal entry is later replaced, unlike a one-time
        // lookup.
        boatNameLabel.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
        boatNameLabel.VerticalOptions = LayoutOptions.Center;
        boatNameLabel.LineBreakMode = LineBreakMode.TailTruncation;

        // The Auto column is sized to the boat name first, so long titles truncate instead of
        // pushing it off the card.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 10.0
        };
        grid.Children.Add(textStack);
        grid.Children.Add(boatNameLabel);

        var frame = new Frame
        {
            Padding = new Thickness(12.0),
            HasShadow = false
        };
        frame.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "BrandStroke");
        frame.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurfaceAlt");

        var tapGesture = new TapGestureRecognizer();
        tapGesture.Tapped += OnOtherBoatRaceTapped;
        frame.GestureRecognizers.Add(tapGesture);
        frame.Content = grid;

        return frame;
    }
}
