namespace SyneVan;

public partial class EditCrewPage : ContentPage
{
	/// <summary>The role-chip template of a crew card's edit panel (EditCrewPage.CrewCardTemplate.cs), built by CreateRoleItemTemplate.</summary>
	private sealed class RoleChipTemplate
	{
		internal EditCrewPage root = null!;
		internal object LoadDataTemplate() => root.CreateRoleItemTemplate().CreateContent();
	}

	/// <summary>Row layout for one role in the Edit Crew role list.</summary>
	private DataTemplate CreateRoleItemTemplate()
	{
		return new DataTemplate(() =>
		{
			var checkBox = new CheckBox
			{
				VerticalOptions = LayoutOptions.Center,
			};
			checkBox.SetBinding(CheckBox.IsCheckedProperty, "IsSelected");
			checkBox.SetBinding(SemanticProperties.DescriptionProperty, "Name");
			// Runs for each created row, and also fires when the binding sets IsChecked, not only
			// on taps.
			checkBox.CheckedChanged += OnRoleCheckboxChanged;

			var label = new Label
			{
				FontSize = (double)Application.Current!.Resources["FontSizeCaption"],
				VerticalOptions = LayoutOptions.Center,
				LineBreakMode = LineBreakMode.TailTruncation,
			};
			label.SetBinding(Label.TextProperty, "Name");

			return new HorizontalStackLayout
			{
				WidthRequest = 150,
				Spacing = 6,
				Children =
				{
					checkBox,
					label,
				},
			};
		});
	}
}
