using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyneVan;

// The two item views the code-built page asks for: a job row and a crew chip in the assign card.
public partial class RaceJobsPage
{
    // One job row: the row view built in JobRowTemplate (RaceJobsPage.JobRowTemplate.cs), whose
    // handlers are this page's.
    private object CreateJobView() => new JobRowTemplate { root = this }.LoadDataTemplate();

    // One race-crew member in the assign card: a tick box and the name, two-way on IsSelected,
    // so the save reads the ticks straight off editCrewOptions.
    private object CreateCrewChip()
    {
        var check = new CheckBox { VerticalOptions = LayoutOptions.Center };
        check.SetBinding(CheckBox.IsCheckedProperty, "IsSelected", BindingMode.TwoWay);
        var name = new Label { VerticalOptions = LayoutOptions.Center };
        name.SetBinding(Label.TextProperty, "Name");
        return new HorizontalStackLayout
        {
            Spacing = 2,
            Margin = new Thickness(0, 0, 12, 4),
            Children = { check, name },
        };
    }

    private sealed partial class JobRowTemplate
    {
        // The page whose handlers and resources the row uses.
        internal RaceJobsPage root;
    }
}
