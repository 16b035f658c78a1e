/*
 * Builds the account page's whole layout in code: a signed-out card for making an account or
 * signing in, then cards for the signed-in account, another account's boats on this phone, saved
 * details, account changes, and a busy card with a result label. Every card but the signed-out one
 * starts hidden, and the page's click and completion handlers show, hide and read these fields.
 */
namespace SyneVan;

public partial class AccountPage : ContentPage
{
    Frame SignedOutCard;
    Label SignedOutHeader;
    Label SignedOutIntro;
    Grid TabRow;
    Button MakeTab;
    Button SignInTab;
    Entry EmailEntry;
    Entry PasswordEntry;
    Entry ConfirmEntry;
    Label PasswordHintLabel;
    Button GoButton;
    Button ForgotButton;
    Label SignedOutStatus;
    Frame AccountCard;
    Label EmailLabel;
    Label ConfirmedLabel;
    Button ResendButton;
    Frame MismatchCard;
    Label MismatchLabel;
    Button SwitchPhoneButton;
    Frame SavedCard;
    Label SavedStatusLabel;
    Label SavedBoatsLabel;
    VerticalStackLayout ConflictPanel;
    Label ConflictLabel;
    Button SaveNowButton;
    Button BringBackButton;
    Frame ManageCard;
    Button ChangePasswordButton;
    VerticalStackLayout ChangePasswordPanel;
    Entry CurrentPasswordEntry;
    Entry NewPasswordEntry;
    Button ChangeEmailButton;
    VerticalStackLayout ChangeEmailPanel;
    Entry EmailPasswordEntry;
    Entry NewEmailEntry;
    ActionButton DeleteToggleButton;
    VerticalStackLayout DeletePanel;
    Entry DeletePasswordEntry;
    Frame BusyCard;
    Label BusyLabel;
    Label ResultLabel;

    /// <summary>
    /// A missing key or a resource that isn't a Style throws here instead of falling back to a
    /// default look.
    /// </summary>
    static Style StyleFor(string key) => (Style)Application.Current!.Resources[key];

    /// <summary>
    /// Assigns every field, so it must run before any handler uses them.
    /// </summary>
    void InitializeComponent()
    {
        Title = "Account";
        var navBar = new NavBar();
        navBar.SetValue(NavBar.PageTitleProperty, "Account");
        Shell.SetTitleView(this, navBar);

        var page = new VerticalStackLayout { Padding = new Thickness(16), Spacing = 16 };

        // ---- Signed out: make an account or sign in ----

        SignedOutHeader = new Label { Text = "YOUR ACCOUNT", Style = StyleFor("SectionHeader") };
        SignedOutIntro = new Label { Style = StyleFor("Caption"), LineBreakMode = LineBreakMode.WordWrap };

        MakeTab = new Button { Text = "Make an account" };
        MakeTab.Clicked += OnMakeTabClicked;
        Grid.SetColumn(MakeTab, 0);

        SignInTab = new Button { Text = "I have an account", Style = StyleFor("SecondaryButton") };
        SignInTab.Clicked += OnSignInTabClicked;
        Grid.SetColumn(SignInTab, 1);

        TabRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8,
            Children = { MakeTab, SignInTab },
        };

        EmailEntry = new Entry
        {
            Placeholder = "Email address",
            Keyboard = Keyboard.Email,
            ReturnType = ReturnType.Next,
            AutomationId = "AccountEmail",
        };

        PasswordEntry = new Entry
        {
            Placeholder = "Password",
            IsPassword = true,
            ReturnType = ReturnType.Next,
            AutomationId = "AccountPassword",
        };
        PasswordEntry.Completed += OnPasswordCompleted;

        ConfirmEntry = new Entry
        {
            Placeholder = "Type the password again",
            IsPassword = true,
            ReturnType = ReturnType.Done,
            AutomationId = "AccountPasswordAgain",
        };
        ConfirmEntry.Completed += OnGoClicked;

        PasswordHintLabel = new Label
        {
            Text = "At least 8 characters. A few words together is easier to remember and harder to guess.",
            Style = StyleFor("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
        };

        GoButton = new Button();
        GoButton.Clicked += OnGoClicked;

        ForgotButton = new Button { Text = "I forgot my password", Style = StyleFor("SecondaryButton") };
        ForgotButton.Clicked += OnForgotClicked;

        SignedOutStatus = new Label
        {
            Style = StyleFor("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };

        SignedOutCard = new Frame
        {
            Style = StyleFor("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            new IconView { Icon = MenuIcon.Crew, VerticalOptions = LayoutOptions.Center },
                            SignedOutHeader,
                        },
                    },
                    SignedOutIntro,
                    TabRow,
                    EmailEntry,
                    new Grid { Children = { PasswordEntry, new PasswordEye() } },
                    new Grid { Children = { ConfirmEntry, new PasswordEye() } },
                    PasswordHintLabel,
                    GoButton,
                    ForgotButton,
                    SignedOutStatus,
                },
            },
        };
        page.Children.Add(SignedOutCard);

        // ---- Signed in ----

        EmailLabel = new Label { FontFamily = "OpenSansSemibold", LineBreakMode = LineBreakMode.TailTruncation };
        ConfirmedLabel = new Label { Style = StyleFor("Caption"), LineBreakMode = LineBreakMode.WordWrap };

        ResendButton = new Button { Text = "Send the email again", Style = StyleFor("SecondaryButton"), IsVisible = false };
        ResendButton.Clicked += OnResendClicked;

        AccountCard = new Frame
        {
            Style = StyleFor("Card"),
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            new IconView { Icon = MenuIcon.Crew, VerticalOptions = LayoutOptions.Center },
                            new Label { Text = "YOUR ACCOUNT", Style = StyleFor("SectionHeader") },
                        },
                    },
                    EmailLabel,
                    ConfirmedLabel,
                    ResendButton,
                },
            },
        };
        page.Children.Add(AccountCard);

        // ---- This phone holds another account's boats ----

        var mismatchHeader = new Label
        {
            Text = "THIS PHONE HOLDS ANOTHER ACCOUNT'S BOATS",
            Style = StyleFor("SectionHeader"),
            LineBreakMode = LineBreakMode.WordWrap,
            VerticalOptions = LayoutOptions.Center,
        };
        mismatchHeader.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
        Grid.SetColumn(mismatchHeader, 1);

        MismatchLabel = new Label { Style = StyleFor("Caption"), LineBreakMode = LineBreakMode.WordWrap };

        SwitchPhoneButton = new Button();
        SwitchPhoneButton.Clicked += OnSwitchPhoneClicked;

        var mismatchSignOut = new Button { Text = "Sign out on this phone", Style = StyleFor("SecondaryButton") };
        mismatchSignOut.Clicked += OnSignOutClicked;

        MismatchCard = new Frame
        {
            Style = StyleFor("Card"),
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitionCollection(
                            new ColumnDefinition(GridLength.Auto),
                            new ColumnDefinition(GridLength.Star)),
                        ColumnSpacing = 8,
                        Children =
                        {
                            new IconView { Icon = MenuIcon.Warning, VerticalOptions = LayoutOptions.Center },
                            mismatchHeader,
                        },
                    },
                    MismatchLabel,
                    SwitchPhoneButton,
                    mismatchSignOut,
                },
            },
        };
        page.Children.Add(MismatchCard);

        // ---- Saved to your account ----

        SavedStatusLabel = new Label { Style = StyleFor("Caption"), LineBreakMode = LineBreakMode.WordWrap };
        SavedBoatsLabel = new Label { Style = StyleFor("Caption"), LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };

        ConflictLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
        ConflictLabel.SetDynamicResource(Label.TextColorProperty, "BrandAmber");

        var getSavedBack = new Button { Text = "Get the saved details back" };
        getSavedBack.Clicked += OnGetSavedBackClicked;

        var keepMine = new Button { Text = "Keep this phone's details instead", Style = StyleFor("SecondaryButton") };
        keepMine.Clicked += OnKeepMineClicked;

        ConflictPanel = new VerticalStackLayout
        {
            Spacing = 8,
            IsVisible = false,
            Children = { ConflictLabel, getSavedBack, keepMine },
        };

        SaveNowButton = new Button { Text = "Save now", Style = StyleFor("TintButtonTeal") };
        SaveNowButton.Clicked += OnSaveNowClicked;

        BringBackButton = new Button { Text = "Bring my boats back onto this phone", Style = StyleFor("TintButtonGreen") };
        BringBackButton.Clicked += OnBringBackClicked;

        SavedCard = new Frame
        {
            Style = StyleFor("Card"),
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            new IconView { Icon = MenuIcon.Save, VerticalOptions = LayoutOptions.Center },
                            new Label { Text = "SAVED TO YOUR ACCOUNT", Style = StyleFor("SectionHeader") },
                        },
                    },
                    new Label
                    {
                        Style = StyleFor("Caption"),
                        LineBreakMode = LineBreakMode.WordWrap,
                        Text = "The boats you belong to, and your own details (your Sailing CV, ID and docs, next of kin, reminders and so on), are kept in your account automatically whenever this phone has internet. On a new or replaced phone, sign in and they come back. A boat you share with other owners and admins is kept online once, for the whole boat, not once for each person, and each of you can bring it back from your own account.",
                    },
                    SavedStatusLabel,
                    SavedBoatsLabel,
                    ConflictPanel,
                    SaveNowButton,
                    BringBackButton,
                },
            },
        };
        page.Children.Add(SavedCard);

        // ---- Change your account ----

        ChangePasswordButton = new Button { Text = "Change my password", Style = StyleFor("TintButtonViolet") };
        ChangePasswordButton.Clicked += OnChangePasswordToggled;

        CurrentPasswordEntry = new Entry { Placeholder = "Your current password", IsPassword = true };
        NewPasswordEntry = new Entry { Placeholder = "A new password", IsPassword = true };

        var changePassword = new Button { Text = "Change password" };
        changePassword.Clicked += OnChangePasswordClicked;

        ChangePasswordPanel = new VerticalStackLayout
        {
            Spacing = 8,
            IsVisible = false,
            Children =
            {
                new Grid { Children = { CurrentPasswordEntry, new PasswordEye() } },
                new Grid { Children = { NewPasswordEntry, new PasswordEye() } },
                changePassword,
            },
        };

        ChangeEmailButton = new Button { Text = "Change my email address", Style = StyleFor("TintButtonViolet") };
        ChangeEmailButton.Clicked += OnChangeEmailToggled;

        EmailPasswordEntry = new Entry { Placeholder = "Your password", IsPassword = true };
        NewEmailEntry = new Entry { Placeholder = "Your new email address", Keyboard = Keyboard.Email };

        var changeAddress = new Button { Text = "Change address" };
        changeAddress.Clicked += OnChangeEmailClicked;

        ChangeEmailPanel = new VerticalStackLayout
        {
            Spacing = 8,
            IsVisible = false,
            Children =
            {
                new Grid { Children = { EmailPasswordEntry, new PasswordEye() } },
                NewEmailEntry,
                changeAddress,
            },
        };

        var manageSignOut = new Button { Text = "Sign out on this phone", Style = StyleFor("SecondaryButton") };
        manageSignOut.Clicked += OnSignOutClicked;

        var divider = new BoxView { HeightRequest = 1, Margin = new Thickness(0, 4) };
        divider.SetDynamicResource(BoxView.ColorProperty, "BrandStroke");

        DeleteToggleButton = new ActionButton
        {
            Kind = ActionButton.ActionKind.Delete,
            Text = "Delete my account",
            HorizontalOptions = LayoutOptions.Start,
        };
        DeleteToggleButton.Clicked += OnDeleteToggled;

        DeletePasswordEntry = new Entry { Placeholder = "Your password", IsPassword = true };

        var deleteForGood = new ActionButton
        {
            Kind = ActionButton.ActionKind.Delete,
            Text = "Yes, delete it for good",
            HorizontalOptions = LayoutOptions.Start,
        };
        deleteForGood.Clicked += OnDeleteClicked;

        DeletePanel = new VerticalStackLayout
        {
            Spacing = 8,
            IsVisible = false,
            Children =
            {
                new Grid { Children = { DeletePasswordEntry, new PasswordEye() } },
                deleteForGood,
            },
        };

        ManageCard = new Frame
        {
            Style = StyleFor("Card"),
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            new IconView { Icon = MenuIcon.Cog, VerticalOptions = LayoutOptions.Center },
                            new Label { Text = "CHANGE YOUR ACCOUNT", Style = StyleFor("SectionHeader") },
                        },
                    },
                    ChangePasswordButton,
                    ChangePasswordPanel,
                    ChangeEmailButton,
                    ChangeEmailPanel,
                    manageSignOut,
                    divider,
                    new Label
                    {
                        Style = StyleFor("Caption"),
                        LineBreakMode = LineBreakMode.WordWrap,
                        Text = "Deleting your account removes your address, your password, your saved boat keys and your saved details from the accounts service. Your boats and data on this phone are not touched, and your crew keep their boats. If you own a boat, you're asked whether to delete it for everyone too; if you keep it, you stop being its owner and stay on as an admin, and another admin can claim it.",
                    },
                    DeleteToggleButton,
                    DeletePanel,
                },
            },
        };
        page.Children.Add(ManageCard);

        // ---- Busy and result ----

        BusyLabel = new Label { VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap };

        BusyCard = new Frame
        {
            Style = StyleFor("Card"),
            IsVisible = false,
            Content = new HorizontalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    new ActivityIndicator { IsRunning = true, VerticalOptions = LayoutOptions.Center },
                    BusyLabel,
                },
            },
        };
        page.Children.Add(BusyCard);

        ResultLabel = new Label
        {
            Style = StyleFor("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };
        page.Children.Add(ResultLabel);

        Content = new ScrollView { Content = page };
    }
}
