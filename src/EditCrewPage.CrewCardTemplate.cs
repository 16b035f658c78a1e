/*
 * Builds, in code, the visual tree of one crew member card for the edit crew page.
 * LoadDataTemplate creates a Frame holding a vertical stack with two sections that swap on the
 * item's IsEditing value: a summary row and an edit panel. The row and panel bind against whatever
 * BindingContext the items host gives the card. Every event is routed to handler methods on the
 * page held in root, so root must be assigned before the template is inflated. Styles and
 * converters come from FindResource, which checks page resources, then application resources, and
 * throws if a key is missing.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System;
namespace SyneVan;

public partial class EditCrewPage : ContentPage
{
    private sealed partial class CrewTemplates
    {
        internal sealed partial class CrewCardTemplate
        {
            /// <summary>
            /// Page that owns the handlers. The null! initializer only silences nullable warnings:
            /// if root is still null, the first handler subscription in LoadDataTemplate throws a
            /// NullReferenceException.
            /// </summary>
            internal EditCrewPage root = null!;

            /// <summary>
            /// Returns object so the method fits the Func&lt;object&gt; that DataTemplate expects,
            /// as the nested RoleChipTemplate does below. Each call builds a fresh set of controls,
            /// so no two cards share views. Bindings stay unresolved until the host sets the card's
            /// BindingContext.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var Layout = new Frame();
                // FindResource runs while the tree is built, so a missing "Card" key makes
                // inflation throw instead of producing an unstyled card.
                Layout.SetValue(VisualElement.StyleProperty, FindResource("Card"));
                Layout.SetValue(TemplatedView.PaddingProperty, new Thickness(12.0));
                var Stack = new VerticalStackLayout();
                Stack.SetValue(StackBase.SpacingProperty, 0.0);
                var Row = new Grid();
                // The Star column gives the name and summary whatever width the three Auto columns
                // (CV button, edit button, contact badge) leave over.
                Row.SetValue(Grid.ColumnDefinitionsProperty, new ColumnDefinitionCollection
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                });
                Row.SetValue(Grid.ColumnSpacingProperty, 8.0);
                // The row shows only while IsEditing is false, through the InvertBool converter.
                // The edit panel binds IsEditing directly, so the two sections swap as that value
                // changes. The cast throws InvalidCastException if the "InvertBool" resource is
                // not an IValueConverter.
                Row.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditing", converter: (IValueConverter)FindResource("InvertBool")));
                var Identity = new VerticalStackLayout();
                Identity.SetValue(Grid.ColumnProperty, 0);
                Identity.SetValue(StackBase.SpacingProperty, 2.0);
                Identity.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
                var Name = new Label();
                // The dotted path reads DisplayName through the context's Member property, so a
                // null Member leaves the label empty.
                Name.SetBinding(Label.TextProperty, new Binding("Member.DisplayName"));
                Name.SetValue(Label.FontFamilyProperty, "OpenSansSemibold");
                Name.SetValue(Label.FontSizeProperty, FindResource("FontSizeCompact"));
                Identity.Children.Add(Name);
                var Summary = new Label();
                Summary.SetBinding(Label.TextProperty, new Binding("SummaryLine"));
                Summary.SetValue(VisualElement.StyleProperty, FindResource("Caption"));
                // Tail truncation keeps the summary on one line, so a long summary does not push
                // the card taller.
                Summary.SetValue(Label.LineBreakModeProperty, LineBreakMode.TailTruncation);
                Identity.Children.Add(Summary);
                Row.Children.Add(Identity);
                var CvButton = new Button();
                CvButton.SetValue(Grid.ColumnProperty, 1);
                CvButton.SetValue(Button.TextProperty, "CV");
                // This button and the "Sailing CV" button in the edit panel share the same page
                // handler, so the CV can be opened in either mode.
                CvButton.Clicked += root.OnSailingCvClicked;
                CvButton.SetValue(ReadOnlyLock.KeepProperty, true);
                CvButton.SetValue(VisualElement.StyleProperty, FindResource("SecondaryButton"));
                CvButton.SetValue(Button.FontSizeProperty, FindResource("FontSizeCaption"));
                CvButton.SetValue(Button.PaddingProperty, new Thickness(8.0, 4.0));
                // Minimum width of 44 with height pinned to 34 (request and minimum both 34). The
                // short "CV" text still gets a usable touch target.
                CvButton.SetValue(VisualElement.MinimumWidthRequestProperty, 44.0);
                CvButton.SetValue(VisualElement.HeightRequestProperty, 34.0);
                CvButton.SetValue(VisualElement.MinimumHeightRequestProperty, 34.0);
                CvButton.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
                Row.Children.Add(CvButton);
                var EditBtn = new ActionButton();
                EditBtn.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Edit);
                EditBtn.SetValue(Grid.ColumnProperty, 2);
                EditBtn.Clicked += root.OnEditClicked;
                EditBtn.SetValue(ActionButton.CompactProperty, true);
                // The edit button is present in every card but shows only when the item's
                // CanEditCrew is true.
                EditBtn.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanEditCrew"));
                Row.Children.Add(EditBtn);
                // No row or column definitions are given, so every child of this 32 by 32 grid
                // sits in the same cell and they overlap in the order added. Each icon is drawn
                // over the button added just before it. One button and icon pair binds to
                // CanAddToMyContacts, the other to AlreadyInMyContacts. The whole grid hides
                // unless ShowAddToMyContacts is true.
                var ContactActions = new Grid();
                ContactActions.SetValue(Grid.ColumnProperty, 3);
                ContactActions.SetValue(VisualElement.WidthRequestProperty, 32.0);
                ContactActions.SetValue(VisualElement.HeightRequestProperty, 32.0);
                ContactActions.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowAddToMyContacts"));
                ContactActions.SetValue(ReadOnlyLock.KeepProperty, true);
                ContactActions.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
                var AddToMyContactsBtn = new Button();
                // The text is bound to AddContactLabel but drawn in a transparent colour. The Plus
                // icon laid over the button is the only visible glyph.
                AddToMyContactsBtn.SetBinding(Button.TextProperty, new Binding("AddContactLabel"));
                AddToMyContactsBtn.Clicked += root.OnAddToMyContactsClicked;
                AddToMyContactsBtn.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanAddToMyContacts"));
                AddToMyContactsBtn.SetValue(Button.TextColorProperty, Colors.Transparent);
                // Both background properties come from dynamic resources, so they follow the
                // current values of those keys at runtime. The statically looked-up styles are
                // read once when the card is built.
                AddToMyContactsBtn.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandCoral");
                AddToMyContactsBtn.SetDynamicResource(VisualElement.BackgroundProperty, "BrandCoralBrush");
                AddToMyContactsBtn.SetValue(Button.BorderWidthProperty, 0.0);
                // On a 32 by 32 button a radius of 12 gives a rounded square. A full circle would
                // need 16.
                AddToMyContactsBtn.SetValue(Button.CornerRadiusProperty, 12);
                AddToMyContactsBtn.SetValue(Button.PaddingProperty, new Thickness(0.0));
                AddToMyContactsBtn.SetValue(VisualElement.WidthRequestProperty, 32.0);
                AddToMyContactsBtn.SetValue(VisualElement.HeightRequestProperty, 32.0);
                AddToMyContactsBtn.SetValue(VisualElement.MinimumWidthRequestProperty, 32.0);
                AddToMyContactsBtn.SetValue(VisualElement.MinimumHeightRequestProperty, 32.0);
                ContactActions.Children.Add(AddToMyContactsBtn);
                var AddIcon = new IconView();
                AddIcon.SetValue(IconView.IconProperty, MenuIcon.Plus);
                // The tint is given as the string "White" rather than a Color. That matches
                // whatever type IconView.TintProperty declares.
                AddIcon.SetValue(IconView.TintProperty, "White");
                AddIcon.SetValue(IconView.SizeProperty, 14.0);
                AddIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanAddToMyContacts"));
                ContactActions.Children.Add(AddIcon);
                // Green badge for members already in the contacts, laid in the same cell as the
                // coral button. Its text is transparent and a Check icon is drawn over it.
                var AlreadyBadge = new Button();
                AlreadyBadge.SetBinding(Button.TextProperty, new Binding("AddContactLabel"));
                AlreadyBadge.Clicked += root.OnAddToMyContactsClicked;
                AlreadyBadge.SetBinding(VisualElement.IsVisibleProperty, new Binding("AlreadyInMyContacts"));
                // InputTransparent lets touches pass through this badge to whatever is beneath it
                // in the cell.
                AlreadyBadge.SetValue(VisualElement.InputTransparentProperty, true);
                AlreadyBadge.SetValue(Button.TextColorProperty, Colors.Transparent);
                AlreadyBadge.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandGreen");
                AlreadyBadge.SetDynamicResource(VisualElement.BackgroundProperty, "BrandGreenBrush");
                AlreadyBadge.SetValue(Button.BorderWidthProperty, 0.0);
                AlreadyBadge.SetValue(Button.CornerRadiusProperty, 12);
                AlreadyBadge.SetValue(Button.PaddingProperty, new Thickness(0.0));
                AlreadyBadge.SetValue(VisualElement.WidthRequestProperty, 32.0);
                AlreadyBadge.SetValue(VisualElement.HeightRequestProperty, 32.0);
                AlreadyBadge.SetValue(VisualElement.MinimumWidthRequestProperty, 32.0);
                AlreadyBadge.SetValue(VisualElement.MinimumHeightRequestProperty, 32.0);
                ContactActions.Children.Add(AlreadyBadge);
                var CheckIcon = new IconView();
                CheckIcon.SetValue(IconView.IconProperty, MenuIcon.Check);
                CheckIcon.SetValue(IconView.TintProperty, "White");
                CheckIcon.SetValue(IconView.SizeProperty, 14.0);
                CheckIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("AlreadyInMyContacts"));
                ContactActions.Children.Add(CheckIcon);
                Row.Children.Add(ContactActions);
                Stack.Children.Add(Row);
                var EditPanel = new VerticalStackLayout();
                EditPanel.SetValue(StackBase.SpacingProperty, 8.0);
                EditPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditing"));
                var EditName = new Grid();
                EditName.SetValue(Grid.ColumnDefinitionsProperty, new ColumnDefinitionCollection
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                });
                EditName.SetValue(Grid.ColumnSpacingProperty, 8.0);
                var EditFirst = new Entry();
                EditFirst.SetValue(Grid.ColumnProperty, 0);
                // TwoWay writes each edit back to the item's EditName. The first-name and surname
                // entries share the same Unfocused and Completed handlers, so the page hears both
                // leaving a field and pressing return in either one.
                EditFirst.SetBinding(Entry.TextProperty, new Binding("EditName", BindingMode.TwoWay));
                EditFirst.SetValue(Entry.PlaceholderProperty, "First name");
                // AutoCapitalize.WordsProperty is an attached property set on each name entry. Its
                // effect is defined by that type.
                EditFirst.SetValue(AutoCapitalize.WordsProperty, true);
                EditFirst.Unfocused += root.OnNameEditUnfocused;
                EditFirst.Completed += root.OnNameEditCompleted;
                EditName.Children.Add(EditFirst);
                var EditLast = new Entry();
                EditLast.SetValue(Grid.ColumnProperty, 1);
                EditLast.SetBinding(Entry.TextProperty, new Binding("EditSurname", BindingMode.TwoWay));
                EditLast.SetValue(Entry.PlaceholderProperty, "Surname");
                EditLast.SetValue(AutoCapitalize.WordsProperty, true);
                EditLast.Unfocused += root.OnNameEditUnfocused;
                EditLast.Completed += root.OnNameEditCompleted;
                EditName.Children.Add(EditLast);
                EditPanel.Children.Add(EditName);
                var NameSyncHint = new Label();
                NameSyncHint.SetValue(Label.TextProperty, "Changing the name here changes it in your contacts too.");
                NameSyncHint.SetValue(VisualElement.StyleProperty, FindResource("Caption"));
                NameSyncHint.SetValue(Label.LineBreakModeProperty, LineBreakMode.WordWrap);
                // The hint shows only when the item's NameAlsoInContacts is true.
                NameSyncHint.SetBinding(VisualElement.IsVisibleProperty, new Binding("NameAlsoInContacts"));
                EditPanel.Children.Add(NameSyncHint);
                var ExcludeFromWatchRow = new HorizontalStackLayout();
                ExcludeFromWatchRow.SetValue(StackBase.SpacingProperty, 6.0);
                var ExcludeFromWatchCheck = new CheckBox();
                // Checked means excluded, so the box shows the inverse of Member.InWatch. For
                // example, InWatch true leaves the box unchecked. Changes are also reported to the
                // page through OnInWatchChanged.
                ExcludeFromWatchCheck.SetBinding(CheckBox.IsCheckedProperty, new Binding("Member.InWatch", converter: (IValueConverter)FindResource("InvertBool")));
                ExcludeFromWatchCheck.CheckedChanged += root.OnInWatchChanged;
                // The box is not linked to the label beside it, so the same text is given as its
                // screen reader description.
                SemanticProperties.SetDescription(ExcludeFromWatchCheck, "Exclude from watch systems");
                ExcludeFromWatchCheck.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
                ExcludeFromWatchRow.Children.Add(ExcludeFromWatchCheck);
                var ExcludeFromWatchLabel = new Label();
                ExcludeFromWatchLabel.SetValue(Label.TextProperty, "Exclude from watch systems");
                ExcludeFromWatchLabel.SetValue(VisualElement.StyleProperty, FindResource("Caption"));
                ExcludeFromWatchLabel.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
                ExcludeFromWatchRow.Children.Add(ExcludeFromWatchLabel);
                EditPanel.Children.Add(ExcludeFromWatchRow);
                // BindableLayout creates one chip per entry in the item's RoleOptions. Row
                // direction with wrapping lets chips flow onto further lines when the card is
                // narrow.
                var RolePickers = new FlexLayout();
                RolePickers.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("RoleOptions"));
                RolePickers.SetValue(FlexLayout.DirectionProperty, FlexDirection.Row);
                RolePickers.SetValue(FlexLayout.WrapProperty, FlexWrap.Wrap);
                RolePickers.SetValue(FlexLayout.AlignItemsProperty, FlexAlignItems.Start);
                RolePickers.SetValue(FlexLayout.JustifyContentProperty, FlexJustify.Start);
                // Each card gets its own chip template instance, and root is copied in before the
                // DataTemplate exists. The DataTemplate calls LoadDataTemplate once per role
                // entry, and those chips wire their handlers through the same page.
                var RoleChip = new RoleChipTemplate();
                RoleChip.root = root;
                var Chip = new DataTemplate(RoleChip.LoadDataTemplate);
                RolePickers.SetValue(BindableLayout.ItemTemplateProperty, Chip);
                EditPanel.Children.Add(RolePickers);
                var LeftActions = new Grid();
                // Done, Personal and Reminders split the width left after the Auto column for the
                // delete icon. For example, in 300 units with a 40-unit icon and three 6-unit
                // gaps, each button gets (300 - 40 - 18) / 3 ≈ 80.7.
                LeftActions.SetValue(Grid.ColumnDefinitionsProperty, new ColumnDefinitionCollection
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                });
                LeftActions.SetValue(Grid.ColumnSpacingProperty, 6.0);
                // The Done button sets no explicit style, unlike its neighbours, so it takes the
                // default Button appearance. It calls OnDoneEditingClicked on the page.
                var LeftAction = new Button();
                LeftAction.SetValue(Grid.ColumnProperty, 0);
                LeftAction.SetValue(Button.TextProperty, "Done");
                LeftAction.Clicked += root.OnDoneEditingClicked;
                LeftAction.SetValue(Button.FontSizeProperty, FindResource("FontSizeCaption"));
                LeftAction.SetValue(Button.PaddingProperty, new Thickness(6.0, 6.0));
                LeftAction.SetValue(VisualElement.HeightRequestProperty, 34.0);
                LeftAction.SetValue(VisualElement.MinimumHeightRequestProperty, 34.0);
                LeftActions.Children.Add(LeftAction);
                var EditDetails = new Button();
                EditDetails.SetValue(Grid.ColumnProperty, 1);
                EditDetails.SetValue(Button.TextProperty, "Personal");
                EditDetails.Clicked += root.OnEditDetailsClicked;
                EditDetails.SetValue(VisualElement.StyleProperty, FindResource("SecondaryButton"));
                // These per-item bindings are set on the button itself. Local values take
                // precedence over the SecondaryButton style's setters, so each member's Personal
                // button can be coloured from IdDocsBackgroundBrush, IdDocsBackground and
                // IdDocsTextColor.
                EditDetails.SetBinding(VisualElement.BackgroundProperty, new Binding("IdDocsBackgroundBrush"));
                EditDetails.SetBinding(VisualElement.BackgroundColorProperty, new Binding("IdDocsBackground"));
                EditDetails.SetBinding(Button.TextColorProperty, new Binding("IdDocsTextColor"));
                EditDetails.SetValue(Button.FontSizeProperty, FindResource("FontSizeCaption"));
                EditDetails.SetValue(Button.PaddingProperty, new Thickness(6.0, 6.0));
                EditDetails.SetValue(VisualElement.HeightRequestProperty, 34.0);
                EditDetails.SetValue(VisualElement.MinimumHeightRequestProperty, 34.0);
                LeftActions.Children.Add(EditDetails);
                var ManageReminders = new Button();
                ManageReminders.SetValue(Grid.ColumnProperty, 2);
                ManageReminders.SetValue(Button.TextProperty, "Reminders");
                ManageReminders.Clicked += root.OnRemindersClicked;
                ManageReminders.SetValue(VisualElement.StyleProperty, FindResource("SecondaryButton"));
                ManageReminders.SetValue(Button.FontSizeProperty, FindResource("FontSizeCaption"));
                ManageReminders.SetValue(Button.PaddingProperty, new Thickness(6.0, 6.0));
                ManageReminders.SetValue(VisualElement.HeightRequestProperty, 34.0);
                ManageReminders.SetValue(VisualElement.MinimumHeightRequestProperty, 34.0);
                LeftActions.Children.Add(ManageReminders);
                // Icon-only compact delete button in the Auto column, wired to OnDeleteClicked on
                // the page.
                var RemoveContactBtn = new ActionButton();
                RemoveContactBtn.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Delete);
                RemoveContactBtn.SetValue(Grid.ColumnProperty, 3);
                RemoveContactBtn.Clicked += root.OnDeleteClicked;
                RemoveContactBtn.SetValue(ActionButton.IconOnlyProperty, true);
                RemoveContactBtn.SetValue(ActionButton.CompactProperty, true);
                RemoveContactBtn.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
                LeftActions.Children.Add(RemoveContactBtn);
                EditPanel.Children.Add(LeftActions);
                var InviteButton = new Button();
                InviteButton.SetValue(Button.TextProperty, "Invite to this boat");
                InviteButton.Clicked += root.OnInviteClicked;
                // Shown only when the item's CanInvite is true. It sits below the action grid,
                // full width.
                InviteButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanInvite"));
                InviteButton.SetValue(VisualElement.StyleProperty, FindResource("SecondaryButton"));
                InviteButton.SetValue(Button.FontSizeProperty, FindResource("FontSizeCaption"));
                InviteButton.SetValue(Button.PaddingProperty, new Thickness(6.0, 6.0));
                InviteButton.SetValue(VisualElement.HeightRequestProperty, 34.0);
                InviteButton.SetValue(VisualElement.MinimumHeightRequestProperty, 34.0);
                EditPanel.Children.Add(InviteButton);
                // A second route to OnSailingCvClicked, inside the edit panel. The compact CV
                // button in the summary row uses the same handler.
                var SailingCvButton = new Button();
                SailingCvButton.SetValue(Button.TextProperty, "Sailing CV");
                SailingCvButton.Clicked += root.OnSailingCvClicked;
                SailingCvButton.SetValue(VisualElement.StyleProperty, FindResource("SecondaryButton"));
                SailingCvButton.SetValue(Button.FontSizeProperty, FindResource("FontSizeCaption"));
                SailingCvButton.SetValue(Button.PaddingProperty, new Thickness(6.0, 6.0));
                SailingCvButton.SetValue(VisualElement.HeightRequestProperty, 34.0);
                SailingCvButton.SetValue(VisualElement.MinimumHeightRequestProperty, 34.0);
                EditPanel.Children.Add(SailingCvButton);
                Stack.Children.Add(EditPanel);
                // The stack becomes the Frame's content. The Frame is the root view handed back to
                // the DataTemplate.
                Layout.SetValue(ContentView.ContentProperty, Stack);
                return Layout;
            }

            /// <summary>
            /// Looks a key up in the page's own resources first, then in the application's, and
            /// returns the first match. With root null, the page lookup is skipped. Each value is
            /// read once, so later changes to that key do not reach cards already built. When
            /// neither dictionary has the key, an InvalidOperationException naming it aborts the
            /// card build.
            /// </summary>
            private object FindResource(string key)
            {
                if (root != null && root.Resources.TryGetValue(key, out var value))
                    return value;
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                    return value;
                throw new InvalidOperationException($"StaticResource not found for key {key}");
            }
        }
    }
}
