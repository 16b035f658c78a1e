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
            phone.Welcome("Anna");
            Assert.Contains("(MainPage)  //home", phone.Screen);
            var me = FileManager.LoadAllKnownCrew().Single(c => c.Id == AppSettings.MyCrewId);
            Assert.StartsWith("Anna", me.Name);
        }
        using var again = new Device(dataDir);
        Assert.Contains("(MainPage)  //home", again.WaitFor("(MainPage)  //home"));
    }
}
