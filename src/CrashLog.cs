using Microsoft.Maui.Storage;

namespace SyneVan;

/// <summary>
/// Keeps whatever the app died of, on the phone, so the crew can say what it was.
///
/// Each report replaces the one before. A copy capped in length lives in Preferences; the
/// full text is parked in a file.
/// </summary>
public static class CrashLog
{
    /// <summary>
    /// Changing this key orphans any report already saved under the old one.
    /// </summary>
    private const string LastCrashKey = "LastCrashReport";
    private const int MaxChars = 4000;
    private const string FullFile = "lasterror.txt";

    /// <summary>The report shown to the crew; empty when there is nothing to show.</summary>
    public static string Last => Preferences.Get(LastCrashKey, "");

    /// <summary>
    /// The whole report for Copy: not capped, so nothing that matters is lost to the 4000 guard.
    /// </summary>
    public static string LastFull
    {
        get
        {
            try
            {
                var p = Path.Combine(FileManager.BasePath, FullFile);
                if (File.Exists(p))
                {
                    // An empty or whitespace file falls back to the capped copy in Preferences.
                    var r = File.ReadAllText(p);
                    if (!string.IsNullOrWhiteSpace(r)) return r;
                }
            }
            catch { }
            return Last;
        }
    }

    public static void Clear()
    {
        // Both copies go, so neither Last nor LastFull shows the cleared report.
        Preferences.Remove(LastCrashKey);
        try
        {
            var p = Path.Combine(FileManager.BasePath, FullFile);
            if (File.Exists(p)) File.Delete(p);
        }
        catch { }
    }

    public static void Install()
    {
        // the report is written as the exception is raised, while the app can still write it
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Record("Unhandled", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Record("Unobserved task", e.Exception);
            // Marking the exception observed keeps it from being raised again after it is
            // recorded.
            e.SetObserved();
        };
    }

    public static void Record(string kind, Exception? ex)
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(DateTime.Now.ToString("dd MMM yyyy HH:mm:ss")).Append(" — ").AppendLine(kind);
            if (ex == null) sb.AppendLine("(no exception object)");
            else for (var e = ex; e != null; e = e.InnerException)
            {
                sb.Append(e.GetType().FullName).Append(": ").AppendLine(e.Message);
                if (!string.IsNullOrEmpty(e.StackTrace)) sb.AppendLine(e.StackTrace);
                // Marks where each inner exception starts, from outermost to innermost.
                if (e.InnerException != null) sb.AppendLine("--- inner ---");
            }
            var report = sb.ToString();

            // Preferences holds only the first 4000 characters; the file keeps the rest for Copy.
            Preferences.Set(LastCrashKey, report.Length > MaxChars ? report[..MaxChars] : report);

            try
            {
                // The folder may not exist yet on first run, and the write would fail without it.
                Directory.CreateDirectory(FileManager.BasePath);
                File.WriteAllText(Path.Combine(FileManager.BasePath, FullFile), report);
            }
            catch { }
        }
        catch { /* a failing logger must not make the next crash worse */ }
    }
}
