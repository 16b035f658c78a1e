using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using ZXing.Net.Maui.Controls;

namespace SyneVan;

/// <summary>Edit crew.</summary>
public partial class EditCrewPage : ContentPage
{
    private sealed class NewRoleTemplate
    {
        /// <summary>Loads Data Template.</summary>
        internal object LoadDataTemplate() {
            // Each call creates a new checkbox and label, so every role option gets its own controls.
            var roleCheck = new CheckBox { VerticalOptions = LayoutOptions.Center };
            // These string paths resolve against each row's binding context, so role options need
            // IsSelected and Name properties.
            roleCheck.SetBinding(CheckBox.IsCheckedProperty, "IsSelected");
            roleCheck.SetBinding(SemanticProperties.DescriptionProperty, "Name");
            var nameLabel = new Label { VerticalOptions = LayoutOptions.Center };
            nameLabel.SetBinding(Label.TextProperty, "Name");
            return new HorizontalStackLayout {
                WidthRequest = 150,
                Spacing = 6,
                Children = {
                    roleCheck,
                    nameLabel
                }
            };
        }
    }
}
