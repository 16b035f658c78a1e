/*
 * Lets a crew member choose which of the configured roles apply to them, shown as checkboxes in a
 * two-column grid. Any checkbox change marks a shared dirty guard. The nav bar's leave hook, the
 * Shell back button and the hardware back button all route through that guard, with SaveAsync as
 * its save action, so unsaved changes prompt before leaving. Saving writes the checked roles onto
 * the member, then into the known crew file and, if the member is there, the muster list.
 */
using System.Collections.Generic;

namespace SyneVan;

public partial class MyRolesPage : ContentPage
{
    /// <summary>
    /// Pairs each checkbox with its role. SaveAsync reads the checked state from here, so it is
    /// rebuilt together with the grid.
    /// </summary>
    private readonly List<(CheckBox check, string role)> roleRows = new();
    private readonly CrewMember member;

    private readonly DirtyGuard dirty = new();

    public MyRolesPage(CrewMember member)
    {
        InitializeComponent();
        this.member = member;
        BuildDecor();
        BuildRoleRows();

        // A dirty checkbox triggers the confirmation before leaving.
        NavBarView.ConfirmLeave = () => dirty.ConfirmLeaveAsync(this, SaveAsync);

        // The native back button gets the same confirmation.
        Shell.SetBackButtonBehavior(this, new BackButtonBehavior
        {
            Command = new Command(async () => await LeaveIfConfirmedAsync()),
        });
    }

    protected override bool OnBackButtonPressed()
    {
        if (!dirty.IsDirty)
            return base.OnBackButtonPressed();
        // The prompt runs without being awaited. Returning true consumes the press, so the page
        // stays until the user confirms.
        _ = LeaveIfConfirmedAsync();
        return true;
    }

    private async System.Threading.Tasks.Task LeaveIfConfirmedAsync()
    {
        if (await dirty.ConfirmLeaveAsync(this, SaveAsync))
            await Navigation.PopAsync();
    }

    private void BuildDecor()
    {
        RolesHeaderHost.Content = IconDecor.CardHeader(
            MenuIcon.PersonStar, "ROLES", "What you sail. Used to spread specialists across the watches.");
        RolesNoteHost.Content = IconDecor.Note(MenuIcon.Info,
            "Select the roles that apply to you.", "You can update these at any time.");
    }

    private static MenuIcon IconFor(string role) => role switch
    {
        "Helm" => MenuIcon.Wheel,
        "Navigator" => MenuIcon.Compass,
        "Tactician" => MenuIcon.Course,
        "Bow" => MenuIcon.Sailboat,
        "Trimmer" => MenuIcon.Trimmer,
        "Pit" => MenuIcon.Winch,
        "Watch Leader" => MenuIcon.Crew,
        "Skipper" => MenuIcon.Anchor,
        "Crew Boss" => MenuIcon.Checklist,
        _ => MenuIcon.Person,
    };

    private void BuildRoleRows()
    {
        RolesList.Children.Clear();
        RolesList.RowDefinitions.Clear();
        roleRows.Clear();

        var roles = WatchSystemConfig.LoadFromPreferences().CrewRoleOptions();
        // Rounds up so the first column holds any odd role: 5 roles give 3 rows.
        int rowCount = (roles.Count + 1) / 2;
        for (int r = 0; r < rowCount; r++)
            RolesList.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int i = 0; i < roles.Count; i++)
        {
            string role = roles[i];
            var cb = new CheckBox
            {
                IsChecked = member.Roles.Contains(role),
                VerticalOptions = LayoutOptions.Center,
                Scale = 0.85,
                MinimumHeightRequest = 0,
                MinimumWidthRequest = 0,
            };
            cb.CheckedChanged += (_, _) => dirty.MarkDirty();
            SemanticProperties.SetDescription(cb, role);
            var label = new Label
            {
                Text = role,
                VerticalOptions = LayoutOptions.Center,
                FontSize = AppFonts.Size("FontSizeCompact"),
            };
            var cell = new HorizontalStackLayout
            {
                Spacing = 6,
                Children = { cb, IconDecor.Glyph(IconFor(role), 20), label },
            };
            // The first rowCount roles fill column 0 top to bottom and the rest fill column 1.
            // With 5 roles, index 3 lands at column 1, row 0.
            RolesList.Add(cell, i >= rowCount ? 1 : 0, i < rowCount ? i : i - rowCount);
            roleRows.Add((cb, role));
        }
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        await SaveAsync();
        // SaveAsync always completes with true, so the page pops right after writing.
        await Navigation.PopAsync();
    }

    // Write the chosen roles back through to the crew, both the known
    // crew and the muster list this member sits on.
    private Task<bool> SaveAsync()
    {
        member.Roles = roleRows
            .Where(r => r.check.IsChecked)
            .Select(r => r.role)
            .ToList();

        var known = FileManager.LoadAllKnownCrew();
        int idx = known.FindIndex(c => c.Id == member.Id);
        // The known crew entry takes the member's list instance itself, while the muster entry
        // below gets its own copy.
        if (idx >= 0)
            known[idx].Roles = member.Roles;
        else
            known.Add(member);
        FileManager.SaveAllKnownCrew(known);

        var muster = FileManager.LoadRaceCrew();
        var inMuster = muster.FirstOrDefault(c => c.Id == member.Id);
        // A member missing from the muster list is not added to it; only the known crew file gains
        // new members.
        if (inMuster != null)
        {
            inMuster.Roles = new List<string>(member.Roles);
            FileManager.SaveRaceCrew(muster);
        }
        // Clearing comes after both writes, so leaving afterwards does not prompt again.
        dirty.Clear();
        return Task.FromResult(true);
    }
}
