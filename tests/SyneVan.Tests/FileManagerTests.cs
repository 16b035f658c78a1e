namespace SyneVan.Tests;

public class FileManagerTests
{
    [Fact]
    public void AListKindRoundTripsThroughTheStore()
    {
        using var phone = new Device();
        var entry = new ContactEntry { Name = "Jo", Phone = "0123" };
        FileManager.SaveContacts(new[] { entry });

        Assert.True(File.Exists(Path.Combine(FileManager.BasePath, "synevan.db")));
        var back = Assert.Single(FileManager.LoadContacts());
        Assert.Equal((entry.Id, "Jo", "0123"), (back.Id, back.Name, back.Phone));
    }

    [Fact]
    public void ADeletedChecklistRowStaysDeletedAfterASaveAndAReload()
    {
        using var phone = new Device();
        var keep = new SnagItem { Description = "Leaking hatch" };
        var gone = new SnagItem { Description = "Torn jib" };
        FileManager.SaveSnags(new[] { keep, gone });

        FileManager.SaveSnags(FileManager.LoadSnags().Where(s => s.Id != gone.Id));
        FileManager.SaveSnags(FileManager.LoadSnags());

        Assert.Equal(new[] { "Leaking hatch" }, FileManager.LoadSnags().Select(s => s.Description));
        Assert.True(FileManager.LoadSnagsAll().Single(s => s.Id == gone.Id).Deleted);
    }
}
