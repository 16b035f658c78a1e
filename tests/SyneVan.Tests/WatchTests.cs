namespace SyneVan.Tests;

public class WatchTests
{
    /// <summary>A new skipper with a race (made on Race details) and six race crew: the crew are put in
    /// the directory with the app's FileManager (the Crew Directory page needs a phone contact: the
    /// crew area's), then picked on Race crew as a user would.</summary>
    static Device Race(int crew = 6, string start = "04:00")
    {
        var phone = new Device().Welcome("Anna");
        phone.Send("go //racedetails");
        phone.Send("type RaceNameEntry Fastnet");
        phone.Send("pick CoursePicker Offshore Passage");
        phone.Send("pick StartTimePicker " + start);
        phone.Send("tap Save");
        phone.Send("tap OK");
        var all = FileManager.LoadAllKnownCrew();
        foreach (var n in new[] { "Ben", "Cara", "Dan", "Eve", "Finn", "Gil", "Hal" }.Take(crew - 1))
            all.Add(new CrewMember { Name = n });
        FileManager.SaveAllKnownCrew(all);
        phone.Send("menu Race crew");
        return phone;
    }

    [Fact]
    public void Explore()
    {
        using var phone = Race();
        var log = phone.Screen;
        foreach (var line in File.ReadAllLines("/tmp/wj/cmds.txt"))
            log += phone.Send(line);
        File.WriteAllText("/tmp/wj/explore.out", log);
    }
}
