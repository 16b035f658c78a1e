/*
 * End-to-end account tests: each drives one or two app Devices by text commands against its own
 * Services instance and checks the screen text those commands return. WelcomeWithAccount and
 * WelcomeSigningIn bring a fresh device past its first start, and Account then opens the account
 * page from home. SavedOnTwoDevices builds a save conflict in three steps: the first device saves,
 * a second device signed in to the same account saves, and the first device's data folder is
 * reopened and saves again. It hands back that reopened device still open, so the caller must
 * dispose it.
 */
namespace SyneVan.Tests;

public class AccountTests
{
    /// <summary>
    /// The tests treat this as the password a new account gets at the welcome: the password change
    /// and the later sign-in attempts rely on it.
    /// </summary>
    const string Password = "sail-away-2026";

    /// <summary>A new user's first start that makes an account at the welcome, the service answering.</summary>
    internal static Device WelcomeWithAccount(Device phone, string name, string email)
        => phone.Welcome(name, email);

    /// <summary>A second device's first start: the welcome's "I already have an account".</summary>
    internal static Device WelcomeSigningIn(Device phone, string email, string password = Password)
    {
        // Waits for the welcome's have-an-account button first, so the taps and typing below land
        // on that screen.
        phone.WaitFor("WelcomeHaveAccountButton");
        phone.Send("tap WelcomeHaveAccountButton");
        phone.Send("type WelcomeEmailEntry " + email);
        phone.Send("type WelcomePasswordEntry " + password);
        phone.Send("tap WelcomeSignInButton");
        // Reaching the home route is the sign-in's success check; the larger limit allows for the
        // round trip to the service.
        phone.WaitFor("(MainPage)  //home", 30);
        return phone;
    }

    /// <summary>
    /// Needs the home page before opening the menu, and returns the screen text once the email
    /// label is present, so callers can check the shown address.
    /// </summary>
    static string Account(Device phone)
    {
        phone.WaitFor("(MainPage)  //home");
        phone.Send("menu Account");
        return phone.WaitFor("#EmailLabel");
    }

    [Fact]
    public void AnAccountIsMadeChangedSignedOutAndInAndDeleted()
    {
        // A fresh service per test, so accounts made here cannot clash with other tests.
        using var server = new Services();
        using var phone = WelcomeWithAccount(new Device(services: server.Url), "Anna", "anna@example.org");
        Assert.Contains("#EmailLabel \"anna@example.org\"", Account(phone));

        phone.Send("tap ResendButton");
        Assert.Contains("We've sent the email again", phone.WaitFor("We've sent"));

        phone.Send("tap ChangePasswordButton");
        // A wrong current password comes first to check the refusal; the same form is then
        // resubmitted with only the current password retyped.
        phone.Send("type CurrentPasswordEntry wrong-password-1");
        phone.Send("type NewPasswordEntry second-tack-2027");
        phone.Send("tap Change password");
        Assert.Contains("That isn't your current password.", phone.WaitFor("That isn't"));
        phone.Send("type CurrentPasswordEntry " + Password);
        phone.Send("tap Change password");
        Assert.Contains("Your password is changed.", phone.WaitFor("Your password is changed"));

        phone.Send("tap ChangeEmailButton");
        phone.Send("type EmailPasswordEntry second-tack-2027");
        phone.Send("type NewEmailEntry anna.b@example.org");
        phone.Send("tap Change address");
        Assert.Contains("#EmailLabel \"anna.b@example.org\"", phone.WaitFor("Your address is changed"));

        // Signing out takes two taps, the button and then its confirmation.
        phone.Send("tap Sign out on this computer");
        phone.Send("tap Sign out");
        phone.WaitFor("#SignInTab");
        phone.Send("tap SignInTab");
        phone.Send("type EmailEntry anna.b@example.org");
        // Tries the old password after the change; the refusal shows the new password reached the
        // service.
        phone.Send("type PasswordEntry " + Password);
        phone.Send("tap GoButton");
        Assert.Contains("#SignedOutStatus \"That email address and password don't match.\"", phone.WaitFor("don't match", 20));

        // Forgot only sends a reset email; the password changed earlier still works below.
        phone.Send("tap ForgotButton");
        Assert.Contains("an email with a link to choose a new password is on its way", phone.WaitFor("on its way"));

        phone.Send("type PasswordEntry second-tack-2027");
        phone.Send("tap GoButton");
        Assert.Contains("#EmailLabel \"anna.b@example.org\"", phone.WaitFor("#EmailLabel", 20));
        // An optional prompt may follow sign-in; it is dismissed only when shown, so the taps
        // below reach the account page.
        if (phone.Screen.Contains("Not now")) phone.Send("tap Not now");

        // Deleting asks for the password and two confirmations, and it ends on the signed-out
        // tabs.
        phone.Send("tap Delete my account");
        phone.Send("type DeletePasswordEntry second-tack-2027");
        phone.Send("tap Yes, delete it for good");
        phone.Send("tap Delete it");
        phone.WaitFor("#SignInTab", 20);
        Assert.Contains("#SignInTab", phone.Screen);

        // The account is gone from the service: signing in again is refused.
        phone.Send("tap SignInTab");
        phone.Send("type EmailEntry anna.b@example.org");
        phone.Send("type PasswordEntry second-tack-2027");
        phone.Send("tap GoButton");
        Assert.Contains("don't match", phone.WaitFor("don't match", 20));

        // Made again, from Settings > Account this time.
        phone.Send("tap MakeTab");
        phone.Send("type EmailEntry anna.c@example.org");
        phone.Send("type PasswordEntry " + Password);
        phone.Send("type ConfirmEntry " + Password);
        phone.Send("tap GoButton");
        Assert.Contains("#EmailLabel \"anna.c@example.org\"", phone.WaitFor("#EmailLabel", 20));
    }

    // NAME saves her details on one device, then on a second signed in to the same account: the first,
    // opened again, is asked on its next save which details win. Returns it, and the second's data folder.
    static (Device First, string Second) SavedOnTwoDevices(Services server, string name, string email)
    {
        // Both hold data folders, so each device can be reopened after its using block has closed
        // it.
        string first, second;
        using (var phone = WelcomeWithAccount(new Device(services: server.Url), name, email))
        {
            first = phone.DataDir;
            Account(phone);
            phone.Send("tap SaveNowButton");
            Assert.Contains("Everything is saved to your account.", phone.WaitFor("Everything is saved"));
            Assert.Contains("#SavedStatusLabel \"Your own details were last saved just now.\"", phone.Screen);
        }
        using (var other = WelcomeSigningIn(new Device(services: server.Url), email))
        {
            second = other.DataDir;
            Assert.Contains($"#DeviceStatusLabel \"You: {name}\"", other.Screen);
            Account(other);
            other.Send("tap SaveNowButton");
            Assert.Contains("Everything is saved to your account.", other.WaitFor("Everything is saved"));
        }
        // Reopens the first device from its own folder: its last save is older than the second
        // device's, so the account reports a newer backup.
        var again = new Device(first, services: server.Url);
        Account(again);
        again.Send("tap SaveNowButton");
        Assert.Contains("Your account already holds a newer backup", again.WaitFor("newer backup"));
        // The reopened device is returned undisposed; callers dispose it.
        return (again, second);
    }

    [Fact]
    public void SaveNowPutsMyDetailsInTheAccountASecondDeviceGetsThemBackAndTheFirstChoosesOnAConflict()
    {
        using var server = new Services();
        // Only the reopened first device is needed here; the second device's folder is ignored.
        using var again = SavedOnTwoDevices(server, "Bea", "bea@example.org").First;
        // Choosing and confirming this side's details overwrites the account's newer backup.
        again.Send("tap Keep this computer's details instead");
        again.Send("tap Keep this computer's");
        Assert.Contains("This computer's details are now saved in your account.", again.WaitFor("are now saved"));
    }

    [Fact]
    public void DetailsGotBackAreNotSentBackAsNewSoTheOtherDeviceMeetsNoConflict()
    {
        using var server = new Services();
        var (again, second) = SavedOnTwoDevices(server, "Dee", "dee@example.org");
        // The first device gets the account's details back.
        using (again)
        {
            // The first device takes the account's details, and it is closed at the end of this
            // block, before the second device is reopened below.
            again.Send("tap Get the saved details back");
            again.Send("tap Get them back");
            Assert.Contains("#ResultLabel \"Your saved details are back on this", again.WaitFor("are back"));
        }
        // Reopening the second device and saving without the newer-backup question shows the
        // details the first device got back were not saved as newer ones.
        using var back = new Device(second, services: server.Url);
        Account(back);
        back.Send("tap SaveNowButton");
        Assert.Contains("Everything is saved to your account.", back.WaitFor("Everything is saved"));
    }

    [Fact]
    public void MyBoatsComeBackOnASecondDeviceFromTheAccount()
    {
        using var server = new Services();
        using (var phone = WelcomeWithAccount(new Device(services: server.Url), "Cai", "cai@example.org"))
        {
            // A boat is named and saved on the first device only, then put into the account by
            // Save now.
            phone.Send("go //boatdetails");
            phone.Send("type BoatNameEntry Wild Goose");
            phone.Send("tap Save");
            phone.Send("tap OK");
            Account(phone);
            phone.Send("tap SaveNowButton");
            Assert.Contains("#SavedBoatsLabel \"Boats saved in your account: Wild Goose (owner).\"", phone.WaitFor("Boats saved in your account"));
        }
        using var second = WelcomeSigningIn(new Device(services: server.Url), "cai@example.org");
        // The second device shows the boat right after signing in, so the boat came from the
        // account.
        Assert.Contains("Label \"Wild Goose\"", second.WaitFor("Wild Goose", 30));
        second.Send("menu My boats");
        Assert.Contains("Wild Goose", second.Screen);
    }
}
