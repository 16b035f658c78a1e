/*
 * Builds, in code, the view tree for one selected crew member's row and returns it as the template
 * content. A local resource lookup reads sizes and styles from the page, falling back to the
 * application. Bindings read from the row's binding context, which carries Initials, Member,
 * CanEdit and the IdDocs colour values. Each button, picker and checkbox is wired to a handler on
 * the owning page through root, which must be assigned before LoadDataTemplate runs.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SyneVan;

public partial class CrewPickerPage : ContentPage
{
    private sealed partial class SelectedCrewRowTemplate
    {
        /// <summary>
        /// Owning page whose resources and event handlers the row uses; it is declared non-null but
        /// starts null, so calling LoadDataTemplate before assignment throws on the first Resource
        /// call.
        /// </summary>
        internal CrewPickerPage root = null!;

        /// <summary>
        /// Each call creates a fresh, unshared set of controls, so every row gets its own instances
        /// and its own event subscriptions on root.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Page-level resources win over application ones. A key missing from both makes the
            // application dictionary's indexer throw, and the casts below throw if a key holds a
            // value of another type.
            object Resource(string key) =>
                root.Resources.TryGetValue(key, out var value)
                    ? value
                    : Application.Current!.Resources[key];

            // Avatar bubble with the member's initials.
            var initialsLabel = new Label
            {
                FontFamily        = "OpenSansSemibold",
                FontSize          = (double)Resource("FontSizeCompact"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions   = LayoutOptions.Center,
            };
            // The binding path is resolved against the row's binding context, not against root.
            initialsLabel.SetBinding(Label.TextProperty, new Binding("Initials"));
            initialsLabel.SetDynamicResource(Label.TextColorProperty, "BrandTeal");

            var avatar = new Border
            {
                WidthRequest    = 40,
                HeightRequest   = 40,
                StrokeThickness = 0,
                StrokeShape     = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(20) },
                VerticalOptions = LayoutOptions.Center,
                Content         = initialsLabel,
            };
            // A 40×40 border with a corner radius of 20, half its side, draws as a circle behind
            // the initials.
            avatar.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurfaceAlt");
            Grid.SetColumn(avatar, 0);

            // Name row: display name, "Personal" chip, "Remove" button.
            var nameLabel = new Label
            {
                FontFamily      = "OpenSansSemibold",
                FontAttributes  = FontAttributes.Bold,
                FontSize        = (double)Resource("FontSizeTitle"),
                VerticalOptions = LayoutOptions.Center,
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Member.DisplayName"));
            Grid.SetColumn(nameLabel, 0);

            // The button's own text is transparent, so only the overlaid icon-and-label stack
            // placed in the same grid cell is seen, while the button still supplies the tappable
            // chip surface.
            var personalButton = new Button
            {
                Text                 = "Personal",
                Style                = (Style)Resource("SecondaryButton"),
                TextColor            = Colors.Transparent,
                FontSize             = (double)Resource("FontSizeMicro"),
                Padding              = new Thickness(8, 2),
                HeightRequest        = 26,
                MinimumHeightRequest = 26,
            };
            personalButton.Clicked += root.OnEditIdDocsClicked;
            // Both the brush and the plain colour are bound, so the item's IdDocs values set the
            // chip's fill. Unlike Remove, this chip has no CanEdit binding, so it stays visible
            // and active.
            personalButton.SetBinding(VisualElement.BackgroundProperty, new Binding("IdDocsBackgroundBrush"));
            personalButton.SetBinding(VisualElement.BackgroundColorProperty, new Binding("IdDocsBackground"));

            var personalIcon = new IconView();
            personalIcon.SetValue(IconView.IconProperty, MenuIcon.Doc);
            personalIcon.SetValue(IconView.SizeProperty, 12d);
            // The tint is passed as a plain string, unlike the labels, which look up colours with
            // SetDynamicResource.
            personalIcon.SetValue(IconView.TintProperty, "InkOnPale");

            var personalLabel = new Label
            {
                Text            = "Personal",
                FontFamily      = "OpenSansSemibold",
                FontSize        = (double)Resource("FontSizeMicro"),
                VerticalOptions = LayoutOptions.Center,
            };
            personalLabel.SetBinding(Label.TextColorProperty, new Binding("IdDocsTextColor"));

            // InputTransparent lets taps on the icon and label fall through to the button beneath,
            // so Clicked still fires. Without it the overlay would swallow the tap.
            var personalContent = new HorizontalStackLayout
            {
                Spacing           = 4,
                Padding           = new Thickness(8, 0),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions   = LayoutOptions.Center,
                InputTransparent  = true,
            };
            personalContent.Children.Add(personalIcon);
            personalContent.Children.Add(personalLabel);

            // The button and the overlay share one cell, so they stack on top of each other, and
            // the cell sizes to the larger of the two.
            var personalCell = new Grid { VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(personalCell, 1);
            personalCell.Children.Add(personalButton);
            personalCell.Children.Add(personalContent);

            var removeButton = new Button
            {
                Text                 = "Remove",
                Style                = (Style)Resource("SecondaryButton"),
                TextColor            = Colors.Transparent,
                FontSize             = (double)Resource("FontSizeMicro"),
                Padding              = new Thickness(8, 2),
                HeightRequest        = 26,
                MinimumHeightRequest = 26,
            };
            removeButton.Clicked += root.OnRemoveClicked;

            var removeIcon = new IconView();
            removeIcon.SetValue(IconView.IconProperty, MenuIcon.Trash);
            removeIcon.SetValue(IconView.SizeProperty, 12d);
            removeIcon.SetValue(IconView.TintProperty, "BrandOffWhite");

            var removeLabel = new Label
            {
                Text            = "Remove",
                FontFamily      = "OpenSansSemibold",
                FontSize        = (double)Resource("FontSizeMicro"),
                VerticalOptions = LayoutOptions.Center,
            };
            removeLabel.SetDynamicResource(Label.TextColorProperty, "BrandOffWhite");

            var removeContent = new HorizontalStackLayout
            {
                Spacing           = 4,
                Padding           = new Thickness(8, 0),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions   = LayoutOptions.Center,
                InputTransparent  = true,
            };
            removeContent.Children.Add(removeIcon);
            removeContent.Children.Add(removeLabel);

            var removeCell = new Grid { VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(removeCell, 2);
            // The Remove chip is shown only while CanEdit is true; the picker and checkbox below
            // are disabled rather than hidden under the same flag.
            removeCell.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanEdit"));
            removeCell.Children.Add(removeButton);
            removeCell.Children.Add(removeContent);

            // The name takes the remaining width, while the two chips size to their content. For
            // example, on a 300-wide row with chips of 80 and 70 and a spacing of 6 between each
            // column, the name gets 300 − 80 − 70 − 12 = 138.
            var nameRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 6,
            };
            nameRow.Children.Add(nameLabel);
            nameRow.Children.Add(personalCell);
            nameRow.Children.Add(removeCell);

            // Position picker and "In watch" toggle.
            var positionPicker = new Picker
            {
                ItemsSource       = CrewStartPositions.All,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions   = LayoutOptions.Center,
            };
            // TwoWay writes the user's pick back to Member.StartingPosition. The selected item has
            // to match an entry in CrewStartPositions.All to be shown as chosen.
            positionPicker.SetBinding(Picker.SelectedItemProperty, new Binding("Member.StartingPosition", BindingMode.TwoWay));
            // SelectedIndexChanged also fires when the binding sets the initial value, not only on
            // user input, so OnPositionChanged sees those changes too.
            positionPicker.SelectedIndexChanged += root.OnPositionChanged;
            SemanticProperties.SetDescription(positionPicker, "Starting position");
            positionPicker.SetBinding(VisualElement.IsEnabledProperty, new Binding("CanEdit"));
            positionPicker.SetDynamicResource(Picker.TextColorProperty, "BrandOffWhite");

            var positionCell = new Grid();
            Grid.SetColumn(positionCell, 0);
            positionCell.Children.Add(positionPicker);
            // The caret is added after the picker in the same cell, so it draws on top of it.
            positionCell.Children.Add(new PickerCaret());

            // Scale only shrinks the drawn box; layout still reserves the full 40×40 slot, which
            // keeps the checkbox aligned with the 40-high avatar.
            var inWatchCheckBox = new CheckBox
            {
                Scale               = 0.8,
                WidthRequest        = 40,
                HeightRequest       = 40,
                MinimumWidthRequest = 0,
                VerticalOptions     = LayoutOptions.Center,
            };
            inWatchCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("Member.InWatch"));
            // CheckedChanged fires whenever IsChecked changes, including when the binding applies
            // Member.InWatch, so OnInWatchChanged also runs for non-user changes.
            inWatchCheckBox.CheckedChanged += root.OnInWatchChanged;
            SemanticProperties.SetDescription(inWatchCheckBox, "In watch");
            inWatchCheckBox.SetBinding(VisualElement.IsEnabledProperty, new Binding("CanEdit"));

            var inWatchLabel = new Label
            {
                Text            = "In watch",
                Style           = (Style)Resource("Caption"),
                FontSize        = (double)Resource("FontSizeCaption"),
                VerticalOptions = LayoutOptions.Center,
            };

            var inWatchCell = new HorizontalStackLayout { Spacing = 0 };
            Grid.SetColumn(inWatchCell, 1);
            inWatchCell.Children.Add(inWatchCheckBox);
            inWatchCell.Children.Add(inWatchLabel);

            var positionRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing   = 6,
                VerticalOptions = LayoutOptions.Center,
            };
            positionRow.Children.Add(positionCell);
            positionRow.Children.Add(inWatchCell);

            // The name row sits above the position row in the second card column, beside the
            // avatar.
            var details = new VerticalStackLayout { Spacing = 4 };
            Grid.SetColumn(details, 1);
            details.Children.Add(nameRow);
            details.Children.Add(positionRow);

            // The avatar column sizes to its 40 width, and the details take the rest after the 10
            // spacing.
            var cardGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                },
                ColumnSpacing = 10,
            };
            cardGrid.Children.Add(avatar);
            cardGrid.Children.Add(details);

            // A Frame with no shadow and a 12 corner radius forms the card. Its border and fill
            // follow the theme through dynamic resources, so they update if those keys change.
            var card = new Frame
            {
                Padding      = new Thickness(10, 8),
                HasShadow    = false,
                CornerRadius = 12f,
                Content      = cardGrid,
            };
            card.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "BrandStroke");
            card.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurface");

            // The outer grid adds 16 on the left and right only, so rows stack with no vertical
            // gap unless the list adds one.
            var rowRoot = new Grid { Padding = new Thickness(16, 0, 16, 0) };
            rowRoot.Children.Add(card);
            return rowRoot;
        }
    }
}
