/*
 * Drives the app's first start through the Device harness: typing a name on the welcome page opens
 * Home, and a second Device built on the same data folder goes straight to Home. The second test
 * signs out and clears the named crew member, keeping the boat. A new account made on that folder
 * must then go back to the name step before Home opens.
 */
namespace SyneVan.Tests;

public class StartTests
{
    [Fact]
    public void FirstStartAsksForANameThenOpensHomeAndTheNextStartGoesStraightHome()
    {
        string dataDir;
        using (var phone = new Device())
        {
            dataDir = phone.DataDir;
            // The continue button stays disabled while the name entry is empty. WaitFor's result
            // is the screen text, so the assert sees what was shown.
            Assert.Contains("Button #WelcomeContinueButton \"Open account\" (disabled)", phone.WaitFor("WelcomeNameEntry"));
            phone.Welcome("Anna");
            Assert.Contains("(MainPage)  //home", phone.Screen);
            var me = FileManager.LoadAllKnownCrew().Single(c => c.Id == AppSettings.MyCrewId);
            Assert.StartsWith("Anna", me.Name);
        }
        // Reusing the first device's data folder makes this a later start of the same install
        // rather than a new one.
        using var again = new Device(dataDir);
        Assert.Contains("(MainPage)  //home", again.WaitFor("(MainPage)  //home"));
    }

    [Fact]
    public void MakingAnAccountOnAPhoneHoldingAnothersBoatsStillLetsTheNameCarryOn()
    {
        using var server = new Services();
        string dataDir;
        using (var phone = new Device(services: server.Url).Welcome("Anna", "anna@example.org"))
        {
            dataDir = phone.DataDir;
            phone.Send("go //boatdetails");
            phone.Send("type BoatNameEntry Wild Goose");
            phone.Send("tap Save");
            phone.Send("tap OK");
            phone.Send("menu Account");
            phone.WaitFor("#EmailLabel");
            phone.Send("tap Sign out on this computer");
            phone.Send("tap Sign out");
            phone.WaitFor("#SignInTab");
            // Anna's boat stays, but nobody is named on the phone any more.
            AppSettings.MyCrewId = null;
            FileManager.SaveAllKnownCrew([]);
        }
        using var again = new Device(dataDir, services: server.Url);
        again.WaitFor("WelcomeNameEntry");
        again.Send("type WelcomeNameEntry Bea");
        again.Send("tap WelcomeContinueButton");
        again.Send("type WelcomeMakeEmailEntry bea@example.org");
        again.Send("type WelcomeMakePasswordEntry sail-away-2026");
        again.Send("type WelcomeMakeConfirmEntry sail-away-2026");
        again.Send("tap WelcomeMakeButton");
        // The account is made, but no name has been typed on this phone, so the welcome asks to go
        // back. The second argument gives this wait longer than the default.
        Assert.Contains("Go back and type your name to carry on", again.WaitFor("Go back and type your name", 20));
        // Going back now labels the button "Continue", not "Open account".
        Assert.Contains("Button #WelcomeContinueButton \"Continue\"", again.Send("tap WelcomeMakeBackButton"));
        again.Send("tap WelcomeContinueButton");
        Assert.Contains("(MainPage)  //home", again.WaitFor("(MainPage)  //home"));
    }
}
