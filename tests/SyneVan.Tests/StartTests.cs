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
            Assert.Contains("Button #WelcomeContinueButton \"Open account\" (disabled)", phone.WaitFor("WelcomeNameEntry"));
            phone.Send("type WelcomeNameEntry Anna");
            Assert.DoesNotContain("WelcomeContinueButton \"Open account\" (disabled)", phone.Screen);
            phone.Send("tap WelcomeContinueButton");
            phone.Send("type WelcomeMakeEmailEntry anna@example.org");
            phone.Send("type WelcomeMakePasswordEntry sail-away-2026");
            phone.Send("type WelcomeMakeConfirmEntry sail-away-2026");
            phone.Send("tap WelcomeMakeButton");
            // No account service answers here, so the welcome offers to carry on without one.
            phone.WaitFor("Carry on without an account");
            phone.Send("tap Carry on without an account");
            Assert.Contains("(MainPage)  //home", phone.WaitFor("(MainPage)  //home"));
            var me = FileManager.LoadAllKnownCrew().Single(c => c.Id == AppSettings.MyCrewId);
            Assert.StartsWith("Anna", me.Name);
        }
        using var again = new Device(dataDir);
        Assert.Contains("(MainPage)  //home", again.WaitFor("(MainPage)  //home"));
    }
}
