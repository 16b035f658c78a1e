/*
 * Builds, in code, the visual tree for one row of the almanac list: a card holding a read-only
 * view and an inline editor, each shown or hidden by bindings to flags on the row's bound item.
 * Every text, visibility and editor value is a binding path resolved against the row's
 * BindingContext, and the editor controls use two-way bindings so edits flow back into the item's
 * Edit properties. Button clicks and the type picker's change event go to handlers on the owning
 * page held in root. Styles and sizes are looked up through FindResource, first in the page's
 * resources and then in the application's, so root must be assigned before LoadDataTemplate is
 * called.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

public partial class AlmanacPage : ContentPage
{
    private sealed partial class AlmanacRowTemplate
    {
        // The page whose handlers and resources the row uses; set when the template is made.
        internal AlmanacPage root;

        /// <summary>
        /// Creates a new tree on each call, so every row gets its own controls and its own
        /// subscriptions to root's handlers. The card's vertical stack holds the view grid first
        /// and the edit stack second, and which of them shows depends only on the item's IsViewMode
        /// and IsEditing values.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // The 8-unit bottom padding is the only gap between consecutive cards.
            var templateRoot = new Grid
            {
                Padding = new Thickness(0, 0, 0, 8)
            };
            // The Card style is looked up once here, so a later replacement of that resource does
            // not reach rows already built, unlike the SetDynamicResource colours below.
            var card = new Frame
            {
                Style = (Style)FindResource("Card")
            };
            var cardStack = new VerticalStackLayout
            {
                Spacing = 6
            };

            // The Auto column sizes to the date badge and the star column gives the info stack the
            // remaining width, so long names wrap instead of widening the row.
            var viewGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 12
            };
            // Hides the whole read-only layout, badge and buttons included, whenever IsViewMode is
            // false.
            viewGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsViewMode"));

            var dateBadge = new ContentView
            {
                VerticalOptions = LayoutOptions.Start
            };
            Grid.SetColumn(dateBadge, 0);
            // The badge's content is a view supplied by the item itself, and the badge is hidden
            // along with HasWhen, so rows without a time show no badge.
            dateBadge.SetBinding(ContentView.ContentProperty, new Binding("DateBadge"));
            dateBadge.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasWhen"));
            viewGrid.Children.Add(dateBadge);

            var infoStack = new VerticalStackLayout
            {
                Spacing = 6
            };
            Grid.SetColumn(infoStack, 1);

            var nameLabel = new Label
            {
                FontFamily = "OpenSansSemibold",
                LineBreakMode = LineBreakMode.WordWrap
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            nameLabel.SetBinding(Label.TextColorProperty, new Binding("TitleColor"));
            infoStack.Children.Add(nameLabel);

            var whenRow = new HorizontalStackLayout
            {
                Spacing = 6
            };
            // HasWhen and HasNoWhen are bound separately, so the item must keep them opposite for
            // exactly one of this timed line and the placeholder below to appear.
            whenRow.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasWhen"));
            var whenIcon = new IconView
            {
                VerticalOptions = LayoutOptions.Center
            };
            // These are fixed values, not bindings, so every row shows the same 18-unit clock
            // regardless of the item.
            whenIcon.SetValue(IconView.IconProperty, MenuIcon.Clock);
            whenIcon.SetValue(IconView.SizeProperty, 18.0);
            whenIcon.SetValue(IconView.TintProperty, "BrandAqua");
            whenRow.Children.Add(whenIcon);
            var whenLabel = new Label();
            whenLabel.SetBinding(Label.TextProperty, new Binding("WhenLabel"));
            // This is an unboxing cast: FontSizeBodyLg must exist and hold a double, because
            // FindResource returns null for a missing key and casting null to double throws.
            whenLabel.FontSize = (double)FindResource("FontSizeBodyLg");
            whenLabel.FontFamily = "OpenSansSemibold";
            // A dynamic resource, so the text colour follows later replacements of the BrandAqua
            // entry rather than being fixed at build time.
            whenLabel.SetDynamicResource(Label.TextColorProperty, "BrandAqua");
            whenLabel.VerticalOptions = LayoutOptions.Center;
            whenRow.Children.Add(whenLabel);
            infoStack.Children.Add(whenRow);

            // No stroke and an 8-unit corner radius make a filled, rounded tag whose colour comes
            // from BrandSurfaceAlt.
            var noWhenBorder = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8, 8, 8, 8) },
                Padding = new Thickness(8, 4),
                HorizontalOptions = LayoutOptions.Start
            };
            noWhenBorder.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasNoWhen"));
            noWhenBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurfaceAlt");
            var noWhenRow = new HorizontalStackLayout
            {
                Spacing = 6
            };
            var noWhenIcon = new IconView
            {
                VerticalOptions = LayoutOptions.Center
            };
            noWhenIcon.SetValue(IconView.IconProperty, MenuIcon.Clock);
            noWhenIcon.SetValue(IconView.SizeProperty, 14.0);
            noWhenIcon.SetValue(IconView.TintProperty, "BrandMuted");
            noWhenRow.Children.Add(noWhenIcon);
            var noWhenLabel = new Label
            {
                Text = "No time set"
            };
            // The explicit FontSize set next takes precedence over any size the Caption style
            // carries, because a locally set value beats a style setter.
            noWhenLabel.Style = (Style)FindResource("Caption");
            noWhenLabel.FontSize = (double)FindResource("FontSizeMicro");
            noWhenLabel.VerticalOptions = LayoutOptions.Center;
            noWhenRow.Children.Add(noWhenLabel);
            noWhenBorder.Content = noWhenRow;
            infoStack.Children.Add(noWhenBorder);

            var chartLabel = new Label
            {
                Text = "ON WATCH CHART"
            };
            // The tag text is fixed; only its visibility depends on the item.
            chartLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowOnChart"));
            chartLabel.FontSize = (double)FindResource("FontSizeMicro");
            chartLabel.FontFamily = "OpenSansSemibold";
            chartLabel.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
            infoStack.Children.Add(chartLabel);

            var recurringLabel = new Label
            {
                Text = "RECURRING"
            };
            // Like the chart tag, only visibility is bound, here to IsRecurring.
            recurringLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRecurring"));
            recurringLabel.FontSize = (double)FindResource("FontSizeMicro");
            recurringLabel.FontFamily = "OpenSansSemibold";
            recurringLabel.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
            infoStack.Children.Add(recurringLabel);

            var captionLabel = new Label();
            captionLabel.SetBinding(Label.TextProperty, new Binding("DisplayCaption"));
            // The caption is shown only when HasDisplay is true, so an item without a chart label
            // shows nothing here.
            captionLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasDisplay"));
            captionLabel.Style = (Style)FindResource("Caption");
            captionLabel.FontSize = (double)FindResource("FontSizeMicro");
            infoStack.Children.Add(captionLabel);

            var detailLabel = new Label();
            detailLabel.SetBinding(Label.TextProperty, new Binding("Detail"));
            detailLabel.Style = (Style)FindResource("Caption");
            detailLabel.LineBreakMode = LineBreakMode.WordWrap;
            infoStack.Children.Add(detailLabel);

            var viewButtons = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 8
            };
            // Edit and delete appear only when the item's CanEdit is true.
            viewButtons.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanEdit"));
            var editButton = new ActionButton();
            editButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Edit);
            Grid.SetColumn(editButton, 0);
            // Subscribes directly to root's handler, which is one reason root must be non-null
            // here; every row's edit buttons share this one handler.
            editButton.Clicked += root.OnEditClicked;
            viewButtons.Children.Add(editButton);
            var deleteButton = new ActionButton();
            deleteButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Delete);
            Grid.SetColumn(deleteButton, 1);
            deleteButton.Clicked += root.OnDeleteClicked;
            viewButtons.Children.Add(deleteButton);
            infoStack.Children.Add(viewButtons);

            viewGrid.Children.Add(infoStack);
            cardStack.Children.Add(viewGrid);

            var editStack = new VerticalStackLayout
            {
                Spacing = 8
            };
            // The editor is controlled by its own flag, so if IsViewMode and IsEditing were both
            // true the editor would appear below the read-only view.
            editStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditing"));

            var typeGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 10
            };
            // The caret is added after the picker in the same cell, so it is drawn on top of the
            // picker.
            var pickerGrid = new Grid();
            Grid.SetColumn(pickerGrid, 0);
            var typePicker = new Picker();
            typePicker.SetBinding(Picker.ItemsSourceProperty, new Binding("TypeOptions"));
            // The two-way binding writes the chosen option back into EditSubject, and
            // root.OnEditTypeChanged is also notified when the selected index changes.
            typePicker.SetBinding(Picker.SelectedItemProperty, new Binding("EditSubject", BindingMode.TwoWay));
            typePicker.SelectedIndexChanged += root.OnEditTypeChanged;
            pickerGrid.Children.Add(typePicker);
            pickerGrid.Children.Add(new PickerCaret());
            typeGrid.Children.Add(pickerGrid);

            // MaxLength stops input at 14 characters; for example, typing a 20-character label
            // leaves only its first 14 characters.
            var displayEntry = new Entry
            {
                Placeholder = "Chart label (optional)",
                MaxLength = 14
            };
            Grid.SetColumn(displayEntry, 1);
            displayEntry.SetBinding(Entry.TextProperty, new Binding("EditDisplay", BindingMode.TwoWay));
            typeGrid.Children.Add(displayEntry);
            editStack.Children.Add(typeGrid);

            var whenCaption = new Label
            {
                Text = "When"
            };
            whenCaption.Style = (Style)FindResource("Caption");
            editStack.Children.Add(whenCaption);

            // Two Auto columns with Start alignment keep the date and time pickers at their
            // natural widths, side by side on the left.
            var whenGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 10,
                HorizontalOptions = LayoutOptions.Start
            };
            var datePicker = new DatePicker
            {
                VerticalOptions = LayoutOptions.Fill
            };
            Grid.SetColumn(datePicker, 0);
            datePicker.SetBinding(DatePicker.DateProperty, new Binding("EditDate", BindingMode.TwoWay));
            whenGrid.Children.Add(datePicker);
            var timePicker = new TimePicker();
            Grid.SetColumn(timePicker, 1);
            timePicker.SetBinding(TimePicker.TimeProperty, new Binding("EditTime", BindingMode.TwoWay));
            // The time format comes from TimeFormat.PickerFormat rather than the platform default,
            // so every row's picker shows time the same way.
            timePicker.Format = TimeFormat.PickerFormat;
            timePicker.VerticalOptions = LayoutOptions.Fill;
            whenGrid.Children.Add(timePicker);
            editStack.Children.Add(whenGrid);

            var detailsCaption = new Label
            {
                Text = "Details"
            };
            detailsCaption.Style = (Style)FindResource("Caption");
            editStack.Children.Add(detailsCaption);

            var detailEntry = new Entry();
            // Two-way, so whatever is typed is written back into the item's EditDetail.
            detailEntry.SetBinding(Entry.TextProperty, new Binding("EditDetail", BindingMode.TwoWay));
            editStack.Children.Add(detailEntry);

            // The star column lets a long caption wrap while the Auto column keeps the switch at
            // its own size on the right.
            var chartGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 10
            };
            var chartCaption = new Label
            {
                Text = "Show on watch chart"
            };
            Grid.SetColumn(chartCaption, 0);
            chartCaption.Style = (Style)FindResource("Caption");
            chartCaption.VerticalOptions = LayoutOptions.Center;
            chartCaption.LineBreakMode = LineBreakMode.WordWrap;
            chartGrid.Children.Add(chartCaption);
            var chartSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(chartSwitch, 1);
            // Toggling the switch writes into EditShowOnChart; the ON WATCH CHART tag in view mode
            // reads ShowOnChart instead.
            chartSwitch.SetBinding(Switch.IsToggledProperty, new Binding("EditShowOnChart", BindingMode.TwoWay));
            chartGrid.Children.Add(chartSwitch);
            editStack.Children.Add(chartGrid);

            // Checkbox first in an Auto column, with the caption taking the rest of the width, the
            // reverse of the switch row above.
            var recurringGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 6
            };
            var recurringCheckBox = new CheckBox
            {
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(recurringCheckBox, 0);
            recurringCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("EditRecurring", BindingMode.TwoWay));
            recurringGrid.Children.Add(recurringCheckBox);
            var recurringCaption = new Label
            {
                Text = "Recurring"
            };
            Grid.SetColumn(recurringCaption, 1);
            recurringCaption.Style = (Style)FindResource("Caption");
            recurringCaption.VerticalOptions = LayoutOptions.Center;
            recurringGrid.Children.Add(recurringCaption);
            editStack.Children.Add(recurringGrid);

            // Save and Cancel have no visibility binding of their own; they show and hide with the
            // edit stack.
            var editButtons = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 8
            };
            var saveButton = new ActionButton();
            saveButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Save);
            Grid.SetColumn(saveButton, 0);
            // Save and Cancel go to root's handlers, which are shared by every row like the edit
            // and delete handlers.
            saveButton.Clicked += root.OnSaveEditClicked;
            editButtons.Children.Add(saveButton);
            var cancelButton = new ActionButton();
            cancelButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Cancel);
            Grid.SetColumn(cancelButton, 1);
            cancelButton.Clicked += root.OnCancelEditClicked;
            editButtons.Children.Add(cancelButton);
            editStack.Children.Add(editButtons);

            cardStack.Children.Add(editStack);
            // The Frame holds the single stack, and the stack holds both the view and edit
            // layouts.
            card.Content = cardStack;
            templateRoot.Children.Add(card);
            return templateRoot;
        }

        /// <summary>
        /// Checks the page's dictionary first, so a page key shadows an application key of the same
        /// name.
        /// </summary>
        private object FindResource(string key)
        {
            if (root.Resources.TryGetValue(key, out var value))
                return value;
            // Application.Current is checked for null before its resources are read.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            // A missing key gives null, which leaves a Style cast as a null style but makes every
            // double cast above throw.
            return null;
        }
    }
}
