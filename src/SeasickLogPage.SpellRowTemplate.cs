/*
 * Builds the data template for each spell row and resolves the styles it uses. Each row stacks a
 * read view and an edit view, and bound flags on the row's binding context decide which parts
 * show: IsViewMode, IsEditing, IsOpen and IsClosed. The row's buttons feed page-level click
 * handlers. FindResource looks a key up in the page's resources first, then the current
 * application's.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Xaml;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SyneVan;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SeasickLogPage : ContentPage
{
    // ==================== SPELL ROW TEMPLATE ====================

    private DataTemplate CreateSpellRowTemplate() => new(() =>
    {
        // The (double) cast unboxes the resource, so FontSizeLabel must resolve to a double; a
        // missing key gives null and the cast throws.
        var nameLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = (double)FindResource("FontSizeLabel")!,
        };
        nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
        nameLabel.SetBinding(Label.TextColorProperty, new Binding("NameColor"));

        // The as-cast leaves Style null when Caption is not found, and the label keeps its default
        // look.
        var whenLabel = new Label { Style = FindResource("Caption") as Style };
        whenLabel.SetBinding(Label.TextProperty, new Binding("When"));

        var whoStack = new VerticalStackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center,
            Children = { nameLabel, whenLabel },
        };

        // FontSizeMicro has the same double precondition as FontSizeLabel above.
        var endButton = new Button
        {
            Text = "Back on deck",
            Style = FindResource("SecondaryButton") as Style,
            Padding = new Thickness(8, 2),
            FontSize = (double)FindResource("FontSizeMicro")!,
            HeightRequest = 34,
            MinimumHeightRequest = 34,
            VerticalOptions = LayoutOptions.Center,
        };
        // Bound to IsOpen, so this button shows only while the row reports the spell as still
        // open.
        endButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOpen"));
        endButton.Clicked += OnEndSpellClicked;

        var editButton = new ActionButton
        {
            Kind = ActionButton.ActionKind.Edit,
            Compact = true,
        };
        editButton.Clicked += OnEditSpellClicked;

        var deleteButton = new ActionButton
        {
            Kind = ActionButton.ActionKind.Delete,
            IconOnly = true,
            Compact = true,
            VerticalOptions = LayoutOptions.Center,
        };
        deleteButton.Clicked += OnDeleteSpellClicked;

        // The star column takes the leftover width, so the name and time text fill the row and the
        // three auto columns keep the buttons at their natural width on the right.
        var readGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        // Visibility comes from IsViewMode, separately from editStack's IsEditing, so the row's
        // data decides whether one, both or neither view shows.
        readGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsViewMode"));
        readGrid.Add(whoStack, 0);
        readGrid.Add(endButton, 1);
        readGrid.Add(editButton, 2);
        readGrid.Add(deleteButton, 3);

        var whoPicker = new Picker { Title = "Who" };
        whoPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("CrewOptions"));
        // TwoWay writes the chosen index back to EditCrewIndex, so the index refers to a position
        // in CrewOptions.
        whoPicker.SetBinding(Picker.SelectedIndexProperty, new Binding("EditCrewIndex", BindingMode.TwoWay));

        var fromPicker = new TimePicker();
        // TwoWay copies the chosen time back into EditStart, and the same holds for EditEnd below.
        fromPicker.SetBinding(TimePicker.TimeProperty, new Binding("EditStart", BindingMode.TwoWay));
        var fromGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
        };
        fromGrid.Add(new Label
        {
            Text = "From",
            Style = FindResource("Caption") as Style,
            VerticalOptions = LayoutOptions.Center,
        }, 0);
        fromGrid.Add(fromPicker, 1);

        var toPicker = new TimePicker();
        toPicker.SetBinding(TimePicker.TimeProperty, new Binding("EditEnd", BindingMode.TwoWay));
        var toGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
        };
        // The To row shows only when IsClosed is true, so while a spell is open only its start
        // time can be edited.
        toGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsClosed"));
        toGrid.Add(new Label
        {
            Text = "To",
            Style = FindResource("Caption") as Style,
            VerticalOptions = LayoutOptions.Center,
        }, 0);
        toGrid.Add(toPicker, 1);

        var saveButton = new ActionButton { Kind = ActionButton.ActionKind.Save };
        saveButton.Clicked += OnSaveSpellClicked;
        var cancelButton = new ActionButton { Kind = ActionButton.ActionKind.Cancel };
        cancelButton.Clicked += OnCancelSpellClicked;

        var buttonGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        buttonGrid.Add(saveButton, 0);
        buttonGrid.Add(cancelButton, 1);

        var editStack = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                new Grid { whoPicker, new PickerCaret() },
                fromGrid,
                toGrid,
                buttonGrid,
            },
        };
        editStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditing"));

        // Invisible children take no layout space, so the row's height follows whichever view is
        // showing.
        return new VerticalStackLayout
        {
            Spacing = 6,
            Children = { readGrid, editStack },
        };
    });

    /// <summary>
    /// Page entries shadow application entries with the same key; the result is null when neither
    /// holds the key or there is no current application.
    /// </summary>
    private object? FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var pageValue)) return pageValue;
        var app = Application.Current;
        if (app is not null && app.Resources.TryGetValue(key, out var appValue)) return appValue;
        return null;
    }
}
