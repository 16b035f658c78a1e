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

    /// <summary>A device is a process of its own. In this one, the app's static state from the previous
    /// device is dropped first, as a new process starts: the store's connection is closed (files kept),
    /// every static field goes back to its default and each static constructor runs again.</summary>
    static void ForgetLastDevicesStore()
    {
        const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        var app = typeof(FileManager).Assembly;
        (app.GetType("SyneVan.LocalStore")!.GetField("_conn", statics)!.GetValue(null) as IDisposable)?.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var type in app.GetTypes().Where(t => !t.ContainsGenericParameters))
        {
            foreach (var field in type.GetFields(statics).Where(f => !f.IsLiteral && !f.IsInitOnly))
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            type.TypeInitializer?.Invoke(null, null);
        }
    }
}
