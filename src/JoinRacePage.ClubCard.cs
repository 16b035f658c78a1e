using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Media;
using Timer = System.Timers.Timer;
#if IOS
using Foundation;
using UIKit;
using CoreBluetooth;
#endif
using Plugin.LocalNotification;
using CommunityToolkit.Maui.Alerts;

namespace SyneVan;

public partial class JoinRacePage
{
    // Card shown for each club in the club list
    private DataTemplate CreateClubItemTemplate()
    {
        return new DataTemplate(() =>
        {
            var frame = new Frame
            {
                Padding = new Thickness(12),
                HasShadow = false
            };
            frame.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "BrandStroke");
            frame.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurfaceAlt");

            var tap = new TapGestureRecognizer();
            tap.Tapped += OnClubTapped;
            frame.GestureRecognizers.Add(tap);

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 10
            };

            var textStack = new VerticalStackLayout { Spacing = 2 };
            Grid.SetColumn(textStack, 0);

            var nameLabel = new Label
            {
                FontFamily = "OpenSansSemibold",
                LineBreakMode = LineBreakMode.WordWrap
            };
            nameLabel.SetBinding(Label.TextProperty, "Name");
            textStack.Children.Add(nameLabel);

            var areaLabel = new Label();
            areaLabel.SetBinding(Label.TextProperty, "Area");
            object captionStyle = null;
            if (!Resources.TryGetValue("Caption", out captionStyle))
                Application.Current?.Resources.TryGetValue("Caption", out captionStyle);
            areaLabel.SetValue(VisualElement.StyleProperty, captionStyle);
            areaLabel.LineBreakMode = LineBreakMode.WordWrap;
            textStack.Children.Add(areaLabel);

            grid.Children.Add(textStack);

            var chevron = new IconView();
            Grid.SetColumn(chevron, 1);
            chevron.SetValue(IconView.IconProperty, MenuIcon.Chevron);
            chevron.SetValue(IconView.TintProperty, "BrandMuted");
            chevron.VerticalOptions = LayoutOptions.Center;
            grid.Children.Add(chevron);

            frame.Content = grid;
            return frame;
        });
    }
}
