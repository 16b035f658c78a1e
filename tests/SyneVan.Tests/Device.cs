using System.Reflection;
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

    /// <summary>A new user's first start: the welcome takes <paramref name="name"/>, makes an account
    /// (or, with no account service answering, carries on without one) and opens Home.</summary>
    public Device Welcome(string name = "Anna", string? email = null)
    {
        WaitFor("WelcomeNameEntry");
        Send("type WelcomeNameEntry " + name);
        Send("tap WelcomeContinueButton");
        Send("type WelcomeMakeEmailEntry " + (email ?? name.ToLowerInvariant() + "@example.org"));
        Send("type WelcomeMakePasswordEntry sail-away-2026");
        Send("type WelcomeMakeConfirmEntry sail-away-2026");
        Send("tap WelcomeMakeButton");
        // With the account service answering, Home opens; with none, the welcome offers to carry on.
        for (var i = 0; i < 20 && !Screen.Contains("(MainPage)  //home") && !Screen.Contains("Carry on without an account"); i++) Send("wait 0.5");
        if (Screen.Contains("Carry on without an account")) Send("tap Carry on without an account");
        WaitFor("(MainPage)  //home");
        return this;
    }

    public void Dispose() => Host.Dispose();

    /// <summary>A device is a process of its own. In this one, the app's state kept in statics from the
    /// previous device is dropped first, as a new process starts: the store's connection is closed
    /// (files kept); the boat row cache, the location listener, the pending online-copy flush and an
    /// open dialog are forgotten.</summary>
    static void ForgetLastDevicesStore()
    {
        const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        var app = typeof(FileManager).Assembly;
        void Reset(string type, params string[] fields)
        {
            foreach (var name in fields)
            {
                var f = app.GetType(type)!.GetField(name, statics)!;
                switch (f.GetValue(null))
                {
                    case Microsoft.Data.Sqlite.SqliteConnection open: open.Dispose(); break;
                    case CancellationTokenSource pending: pending.Cancel(); break;
                }
                f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            }
        }
        Reset("SyneVan.LocalStore", "_conn", "_dataReady", "_failed");
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Reset("SyneVan.BoatStore", "_cache");
        Reset("SyneVan.LocationService", "_listening", "_wired", "_speedRefFix", "LocationChanged", "<Current>k__BackingField",
            "<LastError>k__BackingField", "<SpeedKnots>k__BackingField", "<SpeedAt>k__BackingField", "<PermissionDenied>k__BackingField");
        // The last device's delayed online-copy flush would run against this device's store.
        Reset("SyneVan.CloudSync", "_changePending", "_dirty");
        // A dialog the last device left open holds the in-app dialogs' gate.
        var gate = (SemaphoreSlim)app.GetType("SyneVan.Dialogs")!.GetField("Gate", statics)!.GetValue(null)!;
        if (gate.CurrentCount == 0) gate.Release();
    }
}
