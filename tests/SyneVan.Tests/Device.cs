using SyneVan.Host;

namespace SyneVan.Tests;

/// <summary>The app started on a fresh device (its own data folder), as the program itself starts.</summary>
public sealed class Device : IDisposable
{
    public readonly string DataDir = Path.Combine(Path.GetTempPath(), "synevan-test-" + Guid.NewGuid().ToString("N"));
    public readonly AppHost Host;
    public string Screen { get; private set; }

    public Device(string? dataDir = null, string? services = null)
    {
        if (dataDir != null) DataDir = dataDir;
        ForgetLastDevicesStore();
        // No web service answers unless a test starts stubs/Services: nothing leaves this machine.
        Host = new AppHost(new HostOptions { DataDir = DataDir, ServicesUrl = services ?? "http://127.0.0.1:9" });
        Screen = Host.Start();
    }

    /// <summary>Types one command line and returns what the Host printed.</summary>
    public string Send(string line) => Screen = Host.Send(line);

    /// <summary>Waits until the printed page holds <paramref name="text"/> (the app's timers run meanwhile).</summary>
    public string WaitFor(string text, int seconds = 10)
    {
        for (var i = 0; i < seconds * 2 && !Screen.Contains(text); i++) Send("wait 0.5");
        return Screen;
    }

    /// <summary>A new user's first start: the welcome takes <paramref name="name"/> and, with no
    /// account service answering, carries on without an account to Home.</summary>
    public Device Welcome(string name = "Anna")
    {
        WaitFor("WelcomeNameEntry");
        Send("type WelcomeNameEntry " + name);
        Send("tap WelcomeContinueButton");
        Send("type WelcomeMakeEmailEntry " + name.ToLowerInvariant() + "@example.org");
        Send("type WelcomeMakePasswordEntry sail-away-2026");
        Send("type WelcomeMakeConfirmEntry sail-away-2026");
        Send("tap WelcomeMakeButton");
        WaitFor("Carry on without an account");
        Send("tap Carry on without an account");
        WaitFor("(MainPage)  //home");
        return this;
    }

    public void Dispose() => Host.Dispose();

    /// <summary>A device is a process of its own; in this one, the store's open connection to the
    /// previous device's database is closed first (files kept), as a new process would start.</summary>
    static void ForgetLastDevicesStore()
    {
        var store = typeof(FileManager).Assembly.GetType("SyneVan.LocalStore")!;
        const System.Reflection.BindingFlags statics = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
        (store.GetField("_conn", statics)!.GetValue(null) as IDisposable)?.Dispose();
        store.GetField("_conn", statics)!.SetValue(null, null);
        store.GetField("_dataReady", statics)!.SetValue(null, false);
        store.GetField("_failed", statics)!.SetValue(null, false);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        typeof(FileManager).Assembly.GetType("SyneVan.BoatStore")!.GetField("_cache", statics)!.SetValue(null, null);
    }
}
