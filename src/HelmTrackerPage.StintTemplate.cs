/*
 * Builds the row template for the helm tracker's stint list and resolves the named styles and
 * sizes it uses. Each row holds a summary section and an inline editor, each shown or hidden by
 * its own boolean on the row's item. Every control binds by path to that item, and the editor's
 * pickers write changes back to it. All rows share the page's click handlers for edit, delete,
 * save and cancel. Style and font-size lookups go through FindResource, which checks the page's
 * resources before the application's.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;

namespace SyneVan;

public partial class HelmTrackerPage : ContentPage
{
    /// <summary>
    /// Row template for a single helm stint: a read-only summary line with
    /// edit/delete actions, and an inline editor shown while the stint is being edited.
    /// </summary>
    private DataTemplate BuildStintTemplate()
    {
        // The factory runs once per realized row, so each row gets its own controls, while the
        // handlers attached below are the same page methods for every row.
        return new DataTemplate(() =>
        {
            var root = new VerticalStackLayout { Spacing = 6 };

            var viewRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 8,
            };
            // The summary row and the editor have separate visibility bindings (IsViewMode and
            // IsEditing), so the item must keep them exclusive; if both were true, both sections
            // would show.
            viewRow.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsViewMode"));

            var openDot = new Border
            {
                WidthRequest = 10,
                HeightRequest = 10,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
                VerticalOptions = LayoutOptions.Center,
            };
            // A dynamic resource rather than a one-time lookup, so the dot's colour follows later
            // changes to the BrandTeal entry.
            openDot.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandTeal");
            openDot.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOpen"));
            viewRow.Add(openDot, column: 0);

            var details = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center };

            var nameLabel = new Label { FontFamily = "OpenSansSemibold" };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            // The pattern match only applies the size when the resource exists and is a double; a
            // missing or differently typed entry leaves the label at its default font size.
            if (FindResource("FontSizeLabel") is double labelSize)
            {
                nameLabel.FontSize = labelSize;
            }
            details.Add(nameLabel);

            // If "Caption" is not found or is not a Style, the cast gives null and the label keeps
            // its default style.
            var whenLabel = new Label { Style = FindResource("Caption") as Style };
            whenLabel.SetBinding(Label.TextProperty, new Binding("When"));
            details.Add(whenLabel);

            var loggedByLabel = new Label();
            loggedByLabel.SetBinding(Label.TextProperty, new Binding("LoggedByText"));
            // The logged-by line collapses entirely when HasLoggedBy is false instead of showing
            // empty text.
            loggedByLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasLoggedBy"));
            if (FindResource("FontSizeMicro") is double microSize)
            {
                loggedByLabel.FontSize = microSize;
            }
            loggedByLabel.SetDynamicResource(Label.TextColorProperty, "BrandMuted");
            details.Add(loggedByLabel);

            viewRow.Add(details, column: 1);

            var durationLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontFamily = "OpenSansSemibold",
            };
            durationLabel.SetBinding(Label.TextProperty, new Binding("Duration"));
            viewRow.Add(durationLabel, column: 2);

            var editButton = new ActionButton
            {
                Kind = ActionButton.ActionKind.Edit,
                Compact = true,
            };
            editButton.Clicked += OnEditStintClicked;
            // Edit and delete share the CanEdit binding, so a row either offers both actions or
            // neither.
            editButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanEdit"));
            viewRow.Add(editButton, column: 3);

            var deleteButton = new ActionButton
            {
                Kind = ActionButton.ActionKind.Delete,
                IconOnly = true,
                Compact = true,
                VerticalOptions = LayoutOptions.Center,
            };
            deleteButton.Clicked += OnDeleteStintClicked;
            deleteButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanEdit"));
            viewRow.Add(deleteButton, column: 4);

            root.Add(viewRow);

            var editor = new VerticalStackLayout { Spacing = 6 };
            editor.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditing"));

            var helmPicker = new Picker { Title = "Helm" };
            helmPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("CrewOptions"));
            // TwoWay writes the chosen position back into EditCrewIndex as an index into
            // CrewOptions; with Picker's convention, -1 means nothing is selected.
            helmPicker.SetBinding(Picker.SelectedIndexProperty, new Binding("EditCrewIndex", BindingMode.TwoWay));
            // A Grid with no row or column definitions puts both children in the same cell, so the
            // caret is drawn over the picker.
            var pickerRow = new Grid();
            pickerRow.Add(helmPicker);
            pickerRow.Add(new PickerCaret());
            editor.Add(pickerRow);

            var fromRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 10,
            };
            fromRow.Add(new Label
            {
                Text = "From",
                Style = FindResource("Caption") as Style,
                VerticalOptions = LayoutOptions.Center,
            }, column: 0);
            var startPicker = new TimePicker();
            // TimePicker.Time is a TimeSpan, so EditStart is edited as a time of day, and TwoWay
            // pushes each change to the item immediately.
            startPicker.SetBinding(TimePicker.TimeProperty, new Binding("EditStart", BindingMode.TwoWay));
            fromRow.Add(startPicker, column: 1);
            editor.Add(fromRow);

            var toRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 10,
            };
            // The end-time row appears only while IsClosed is true, so EditEnd cannot be changed
            // from the editor otherwise.
            toRow.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsClosed"));
            toRow.Add(new Label
            {
                Text = "To",
                Style = FindResource("Caption") as Style,
                VerticalOptions = LayoutOptions.Center,
            }, column: 0);
            var endPicker = new TimePicker();
            endPicker.SetBinding(TimePicker.TimeProperty, new Binding("EditEnd", BindingMode.TwoWay));
            toRow.Add(endPicker, column: 1);
            editor.Add(toRow);

            var actionsRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 8,
            };
            // Save and Cancel carry no visibility bindings and show whenever the editor does.
            var saveButton = new ActionButton { Kind = ActionButton.ActionKind.Save };
            saveButton.Clicked += OnSaveStintClicked;
            actionsRow.Add(saveButton, column: 0);
            var cancelButton = new ActionButton { Kind = ActionButton.ActionKind.Cancel };
            cancelButton.Clicked += OnCancelStintClicked;
            actionsRow.Add(cancelButton, column: 1);
            editor.Add(actionsRow);

            root.Add(editor);

            return root;
        });
    }

    /// <summary>
    /// Looks up a resource by key in the page's Resources first, then in the application's, and
    /// returns null when neither has it.
    /// </summary>
    private object? FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
        {
            return value;
        }

        // When Application.Current is null, the conditional call yields null, the comparison with
        // true fails, and the method falls through to return null rather than throwing.
        if (Application.Current?.Resources.TryGetValue(key, out var appValue) == true)
        {
            return appValue;
        }

        return null;
    }
}
