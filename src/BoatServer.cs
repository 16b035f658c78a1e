/*
 * Runs the LAN sharing server for the boat dashboard and keeps counters about it for the Settings
 * view. Start walks a short list of candidate ports and, per port, binds either a TinyHttpServer
 * (on Windows) or an HttpListener (elsewhere). On success, Started records the address, announces
 * a host name and launches an accept loop that hands each request to HandleAsync. On failure it
 * builds a LastError message, on Windows naming the programs holding the ports via netstat and
 * tasklist. The listener, the token source, the diagnostic counters and the fields guarded by
 * DiagGate are static, shared by Start, Stop, the accept loop and every request task.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Text;
using Microsoft.Maui.ApplicationModel;

namespace SyneVan;

/// <summary>
/// Serves the boat dashboard over the LAN. Crew phones just open the address in any browser.
/// On Windows the server listens on its own socket; everywhere else it uses <see cref="HttpListener"/>.
/// </summary>
public static partial class BoatServer
{
    /// <summary>The port sharing prefers.</summary>
    public const int DefaultPort = 8765;
    /// <summary>
    /// Number of consecutive ports, counting from DefaultPort, that Start may try: 8765 through
    /// 8769.
    /// </summary>
    public const int FallbackPortCount = 5;

    /// <summary>
    /// Only one of listener and socketServer is set while serving; Stop and a failed Start clear
    /// both.
    /// </summary>
    static HttpListener? listener;
    static TinyHttpServer? socketServer;
    /// <summary>
    /// Created fresh by each successful start; Stop cancels it so the accept loop sees the
    /// cancellation rather than counting the stop as an accept problem.
    /// </summary>
    static CancellationTokenSource? cts;

    // ----- diagnostics -------------------------------------------------------
    // One machine, so counters beat averages. They are shown in Settings so the
    // answer to "it says sharing is on but my phone can't load it" stops being a guess.
    static void ResetDiagnostics()
    {
        // Counters are written with Interlocked elsewhere, so they are zeroed the same way; the
        // nullable fields below are cleared under the same lock their readers take.
        Interlocked.Exchange(ref _connectionsReceived, 0);
        Interlocked.Exchange(ref _requestsAnswered, 0);
        Interlocked.Exchange(ref _requestsFailed, 0);
        Interlocked.Exchange(ref _acceptProblems, 0);
        Volatile.Write(ref _acceptFailingRun, 0);
        lock (DiagGate)
        {
            _lastRequestAt = null;
            _lastRequestProblem = null;
            _lastAcceptProblem = null;
        }
    }

    /// <summary>
    /// Which listener is serving, in words for the Settings view.
    /// </summary>
    internal static string ListenerKind =>
        socketServer is null ? "the system web listener" : "SyneVan's own listener (not Windows's web service)";

    /// <summary>True once the server is actually listening on some port.</summary>
    public static bool IsRunning => listener?.IsListening == true || socketServer?.IsListening == true;
    /// <summary>
    /// Zero whenever nothing is listening; set by Started only after a bind succeeds.
    /// </summary>
    public static int Port { get; private set; }

    /// <summary>
    /// Set when the preferred port was taken and we had to take another; null otherwise.
    /// Invites already handed out carried the old number, so the host needs to know to make a new one.
    /// </summary>
    public static string? PortNote { get; private set; }
    /// <summary>
    /// The LAN address from ResolveLanUrl, or a localhost address when that returns null.
    /// </summary>
    public static string? Url { get; private set; }

    /// <summary>
    /// The invite address that survives a change of network: the host's own announced
    /// name. Null when no name could be announced.
    /// </summary>
    public static string? HostUrl { get; private set; }

    /// <summary>Why the server is not running, when it isn't.</summary>
    public static string? LastError { get; private set; }

    /// <summary>
    /// Starts the server. Returns true when it is listening by the end of the call.
    /// </summary>
    public static bool Start()
    {
        // An already running server is left as it is, with its counters and notes untouched.
        if (IsRunning)
            return true;

        LastError = null;
        PortNote = null;
        Port = 0;
        ResetDiagnostics();
        // Unless Capabilities.MirrorsAnotherDevicesBoat is set, AppSettings.EnsureBoatId runs
        // before anything is served.
        if (!Capabilities.MirrorsAnotherDevicesBoat)
            AppSettings.EnsureBoatId();

        var tried = new List<string>();
        // Ports that failed because something already holds them; used for the note and the error
        // text.
        var busy = new List<int>();
        Exception? lastEx = null;

        // For example, with 8767 remembered the order is 8767, 8765, 8766, 8768, 8769.
        foreach (var port in CandidatePorts())
        {
            if (TryListen(port, tried, out lastEx))
            {
                // Saved only when it differs, so the next start tries this same port first.
                if (AppSettings.BoatServerPort != port)
                    AppSettings.BoatServerPort = port;
                // The note appears only when the default port itself was found busy; starting on a
                // remembered 8767 with nothing busy leaves PortNote null.
                if (port != DefaultPort && busy.Contains(DefaultPort))
                    PortNote = $"Port {DefaultPort} is already used by something else on this PC, so sharing uses port {port} instead. Invites made from now on carry this address.";
                return true;
            }

            // Only keep going for a port Windows has actually taken. A bad prefix
            // trips the same first attempt, and trying more of them would say the wrong thing.
            if (!OperatingSystem.IsWindows() || !IsPortTaken(lastEx))
                break;
            // Reached only on Windows when the port was taken; any other failure stops the loop at
            // once.
            busy.Add(port);
        }

        // Failure text when nothing more specific is known; replaced below when Windows reports
        // taken ports.
        var failure = lastEx?.Message ?? "Couldn't bind a LAN address.";
        LastError = failure;

        if (OperatingSystem.IsWindows() && IsPortTaken(lastEx))
        {
            // With busy holding 8765, 8766 and 8767 this reads "ports 8765 to 8767 are all"; with
            // only 8765, "port 8765 is".
            var range = busy.Count == 1 ? $"port {busy[0]} is" : $"ports {busy.Min()} to {busy.Max()} are all";
            // AccessDenied gets an extra sentence, since ports reserved by Windows fail with that
            // code too.
            var hyperV = lastEx is SocketException { SocketErrorCode: SocketError.AccessDenied }
                ? " Windows can also set ports aside for Hyper-V, WSL or Docker, which looks the same."
                : "";
            LastError =
                $"Windows says sharing {range} already taken. " +
                DescribeHolders(busy.ToArray()) + hyperV +
                " Restarting the PC clears anything left half-open.\n\n(Tried: " + string.Join(", ", tried) + ".)";
        }
        // Clears every address so nothing shows a stale URL after a failed start.
        listener = null;
        socketServer = null;
        Url = null;
        HostUrl = null;
        return false;
    }

    /// <summary>
    /// The port remembered from last time first, then the default and its near neighbours.
    /// Remembering it keeps the address the same from one start to the next.
    /// </summary>
    static IEnumerable<int> CandidatePorts()
    {
        // A remembered port outside the default range, or zero, is ignored; the plain order 8765
        // to 8769 is used instead.
        int remembered = AppSettings.BoatServerPort;
        bool useRemembered = remembered is >= DefaultPort and < DefaultPort + FallbackPortCount;
        if (useRemembered)
            yield return remembered;
        for (int i = 0; i < FallbackPortCount; i++)
        {
            int port = DefaultPort + i;
            // Skips the remembered port here so it is not yielded twice.
            if (!useRemembered || port != remembered)
                yield return port;
        }
    }

    /// <summary>
    /// Decides whether Start moves on to the next port: socket errors AccessDenied or
    /// AddressAlreadyInUse, or the two listener error codes.
    /// </summary>
    static bool IsPortTaken(Exception? ex) =>
        ex is SocketException { SocketErrorCode: SocketError.AccessDenied or SocketError.AddressAlreadyInUse }
            or HttpListenerException { ErrorCode: 32 or 183 }; // WinError 32 / 183

    /// <summary>
    /// Returns true once a listener is started and Started has run; on failure lastEx holds the
    /// last exception and attempts gains one entry per prefix tried.
    /// </summary>
    static bool TryListen(int port, List<string> attempts, out Exception? lastEx)
    {
        // On Windows our own listener serves; the system listener is used on every other OS.
        if (OperatingSystem.IsWindows())
            return TryListenOwnSocket(port, attempts, out lastEx);

        lastEx = null;
        // Tries the "*" prefix first and the "+" prefix only if that fails; lastEx ends up holding
        // the second failure.
        foreach (var prefix in new[] { $"http://*:{port}/", $"http://+:{port}/" })
        {
            HttpListener? l = null;
            try
            {
                l = new HttpListener();
                l.Prefixes.Add(prefix);
                l.Start();
                listener = l;
                // The lambda closes over this listener, so the accept loop keeps using it even if
                // the field is later cleared.
                Started(port, async ct => HttpExchange.From(await l.GetContextAsync()), () => l.IsListening);
                lastEx = null;
                return true;
            }
            catch (Exception ex)
            {
                lastEx = ex;
                attempts.Add(prefix + (ex is HttpListenerException hl ? $" (error {hl.ErrorCode})" : ""));
                // Close errors are swallowed so the original exception stays the one reported.
                try { l?.Close(); } catch { }
                listener = null;
                Port = 0;
            }
        }
        return false;
    }

    /// <summary>
    /// The Windows path: a single TinyHttpServer.Start per port, with the socket error code, or the
    /// exception type name, recorded for the "Tried" list.
    /// </summary>
    static bool TryListenOwnSocket(int port, List<string> attempts, out Exception? lastEx)
    {
        lastEx = null;
        TinyHttpServer? server = null;
        try
        {
            server = TinyHttpServer.Start(port);
            socketServer = server;
            // The delegates below close over this local rather than the field, which Stop sets to
            // null.
            TinyHttpServer running = server;
            Started(port, running.GetContextAsync, () => running.IsListening);
            return true;
        }
        catch (Exception ex)
        {
            lastEx = ex;
            var detail = ex is SocketException se ? $" ({se.SocketErrorCode})" : " (" + ex.GetType().Name + ")";
            attempts.Add($"port {port}{detail}");
            // Stops a half-started server before the next port is tried.
            try { server?.Stop(); } catch { }
            socketServer = null;
            Port = 0;
            return false;
        }
    }

    /// <summary>
    /// Must run only after a bind succeeds: it sets the token, port and addresses, then starts the
    /// accept loop and a background dashboard build without awaiting either.
    /// </summary>
    static void Started(int port, Func<CancellationToken, Task<HttpExchange>> next, Func<bool> listening)
    {
        cts = new CancellationTokenSource();
        Port = port;
        Url = ResolveLanUrl(port) ?? $"http://localhost:{port}";
        var hostName = MdnsResponder.Start(AppInfo.Current.Name);
        // HostUrl stays null when MdnsResponder.Start returns no name.
        HostUrl = hostName is null ? null : $"http://{hostName}:{port}";
        _ = AcceptLoop(next, listening, cts.Token);
        _ = Task.Run(WarmUp);
    }

    /// <summary>Names the programs that hold the given ports, as far as Windows will say.</summary>
    static string DescribeHolders(params int[] ports)
    {
        // Returned whenever the holders can't be found, including when netstat or its parsing
        // fails.
        const string unknown =
            "Windows would not say what is holding it (it is not another SyneVan window, so it is another program, or something left half-open).";
        try
        {
            // Lists TCP connections with owning process ids; PortHolders.ListeningProcessIds picks
            // out the ones listening on the given ports.
            var netstat = RunForOutput(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netstat.exe"), "-ano -p tcp")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (netstat is null)
                return unknown;
            var pids = PortHolders.ListeningProcessIds(netstat, ports);
            if (pids.Count == 0)
                return unknown;

            var holders = new List<string>();
            foreach (var pid in pids)
            {
                // Process id 4 is reported as Windows itself rather than looked up by name.
                if (pid == 4)
                {
                    holders.Add("Windows itself (another program has registered a web address on it through Windows)");
                    continue;
                }
                string name;
                // The process may have exited since netstat ran, in which case its id alone is
                // reported.
                try { name = Process.GetProcessById(pid).ProcessName; }
                catch
                {
                    holders.Add($"a program that has since closed (process {pid})");
                    continue;
                }
                // Only svchost entries are asked which services they host, since the process name
                // alone says little.
                var services = name.Equals("svchost", StringComparison.OrdinalIgnoreCase) ? ServicesInProcess(pid) : null;
                holders.Add(services is null
                    ? $"\"{name}\" (process {pid})"
                    : $"\"{name}\" (process {pid}), which is running the Windows service {services}");
            }
            // For example: It is being held by "svchost" (process 1234), which is running the
            // Windows service "X".
            return "It is being held by " + string.Join(" and ", holders) + ".";
        }
        catch
        {
            return unknown;
        }
    }

    /// <summary>
    /// Runs tasklist for one process id in CSV form without a header and returns its service names
    /// quoted and comma-joined, or null on no names or any failure.
    /// </summary>
    static string? ServicesInProcess(int pid)
    {
        try
        {
            var output = RunForOutput(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "tasklist.exe"), $"/svc /fi \"PID eq {pid}\" /fo csv /nh")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (output is null)
                return null;
            var names = PortHolders.ServiceNames(output);
            return names.Count == 0 ? null : string.Join(", ", names.Select(n => "\"" + n + "\""));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the process's standard output, or null if it couldn't start or ran too long.
    /// </summary>
    static string? RunForOutput(ProcessStartInfo psi)
    {
        using var process = Process.Start(psi);
        if (process is null)
            return null;
        // Output is read while waiting for exit, since a child blocked on a full output pipe would
        // never exit.
        var output = process.StandardOutput.ReadToEndAsync();
        // Allows 4 seconds for exit and 1 more for the output; a process still running is killed
        // and yields null.
        if (!process.WaitForExit(4000) || !output.Wait(1000))
        {
            try { process.Kill(); } catch { }
            return null;
        }
        return output.Result;
    }

    /// <summary>
    /// Accepts requests until cancelled or the listener stops, handing each off without awaiting so
    /// a slow page doesn't hold up the next accept.
    /// </summary>
    static async Task AcceptLoop(
        Func<CancellationToken, Task<HttpExchange>> next,
        Func<bool> listening, CancellationToken ct)
    {
        // Consecutive accept failures; mirrored into _acceptFailingRun so Settings sees the
        // current run.
        int inARow = 0;
        while (!ct.IsCancellationRequested && listening())
        {
            HttpExchange ctx;
            try
            {
                ctx = await next(ct);
                Interlocked.Increment(ref _connectionsReceived);
                // One successful accept ends a failing run.
                if (inARow > 0)
                {
                    inARow = 0;
                    Volatile.Write(ref _acceptFailingRun, 0);
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised by stopping end the loop quietly instead of counting as accept
                // problems.
                if (ct.IsCancellationRequested || !listening() || ex is ObjectDisposedException)
                    break; // stopped
                Interlocked.Increment(ref _acceptProblems);
                lock (DiagGate) _lastAcceptProblem = $"{DateTime.Now:HH:mm:ss} {Describe(ex)}";
                Volatile.Write(ref _acceptFailingRun, ++inARow);
                // Logged exactly once per run, on the 50th failure in a row, not on every failure
                // after it.
                if (inARow == AcceptTroubleAfter)
                    RecordOnce("Sharing is failing to take requests", ex);
                // Waits 20 ms per failure in the run: 20 ms after one, 1 s after 50, and capped at
                // 5 s from the 250th on.
                try { await Task.Delay(Math.Min(MaxAcceptWaitMs, 20 * inARow), ct); } // back off rather than spin
                catch (OperationCanceledException) { break; }
                continue;
            }
            _ = HandleAsync(ctx);
        }
    }

    /// <summary>
    /// Reads, routes and counts one request; the response is always closed in the finally block,
    /// including when ReadRequestAsync returns false.
    /// </summary>
    static async Task HandleAsync(HttpExchange ctx)
    {
        var started = DateTime.UtcNow;
        string path = "/";
        try
        {
            try
            {
                if (!await ctx.ReadRequestAsync())
                    return;
                // Kept outside the try so the failure line can name the page even when routing
                // throws.
                path = ctx.Request.Url?.AbsolutePath ?? "/";
                await RouteAsync(ctx);
                Interlocked.Increment(ref _requestsAnswered);
                lock (DiagGate) _lastRequestAt = DateTime.Now;
            }
            catch (Exception ex)
            {
                // A phone that drops the connection mid-request is normal and is noise in the log.
                if (WentAway(ex)) return;
                // Name the failing page and how long it took.
                var cause = ex is BoatServer.PageBuildException wrapped ? wrapped.InnerException ?? wrapped : ex;
                // Client disconnects have returned above, so they never reach this counter or the
                // crash log.
                Interlocked.Increment(ref _requestsFailed);
                var seconds = (DateTime.UtcNow - started).TotalSeconds;
                var line = $"{DateTime.Now:HH:mm:ss} {path} failed after {seconds:0.0} s: {Describe(cause)}";
                lock (DiagGate) { _lastRequestProblem = line; _lastRequestAt = DateTime.Now; }
                RecordOnce($"Sharing page {path}", cause);
                // A TimeoutException gets the 503 "taking too long" page; anything else gets a
                // 500.
                await TryAnswerFailureAsync(ctx, path, timedOut: ex is TimeoutException);
            }
        }
        finally
        {
            try { ctx.Response.Close(); } catch { }
        }
    }

    // Builds the dashboard once as sharing starts and records it if that fails.
    static void WarmUp()
    {
        // BuildHtml's result is discarded; only a failure matters, and it lands in
        // LastRequestProblem before any phone connects.
        var started = DateTime.UtcNow;
        try { BuildHtml(); }
        catch (Exception ex)
        {
            var seconds = (DateTime.UtcNow - started).TotalSeconds;
            lock (DiagGate) _lastRequestProblem =
                $"{DateTime.Now:HH:mm:ss} the dashboard, tried as sharing started, failed after {seconds:0.0} s: {Describe(ex)}";
            RecordOnce("Sharing page / (tried as sharing started)", ex);
        }
    }

    /// <summary>
    /// Walks the inner-exception chain; a PageBuildException at any level means a page really
    /// failed, even if a deeper cause looks like a dropped connection.
    /// </summary>
    static bool WentAway(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is BoatServer.PageBuildException)
                return false;
            if (e is HttpListenerException or IOException or ObjectDisposedException
                or OperationCanceledException or SocketException)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Type name plus message, plus the immediate inner cause; anything over 400 characters is cut
    /// to 400 and given "...".
    /// </summary>
    static string Describe(Exception ex)
    {
        // Name the inner cause too, or a wrapped "Sequence contains no elements" looks
        // like the wrapper.
        var inner = ex.InnerException;
        var text = ex.GetType().Name + ": " + ex.Message;
        if (inner is not null) text += $" (caused by {inner.GetType().Name}: {inner.Message})";
        return text.Length > 400 ? text[..400] + "..." : text;
    }

    // Writes a failure to the crash log, but not the same kind again within a minute.
    static void RecordOnce(string kind, Exception ex)
    {
        try
        {
            // The key is the kind plus exception type, so the same failure on a different page is
            // logged separately.
            var key = kind + "|" + ex.GetType().FullName;
            lock (DiagGate)
            {
                // Check and update happen under the lock so two request tasks can't both pass the
                // one-minute test.
                if (key == _lastRecordedKey && DateTime.UtcNow - _lastRecordedAt < TimeSpan.FromMinutes(1))
                    return;
                _lastRecordedKey = key;
                _lastRecordedAt = DateTime.UtcNow;
            }
            CrashLog.Record(kind, ex);
        }
        catch { }
    }

    static void Record(string kind, Exception ex)
    {
        try { CrashLog.Record(kind, ex); } catch { }
    }

    /// <summary>
    /// Sends a small dark error page; errors are swallowed because the response may already be
    /// partly written or the client gone.
    /// </summary>
    static async Task TryAnswerFailureAsync(
        HttpExchange ctx, string path, bool timedOut)
    {
        try
        {
            var response = ctx.Response;
            response.StatusCode = timedOut ? 503 : 500;
            response.ContentType = "text/html; charset=utf-8";
            var message = timedOut
                ? "This page is taking too long to put together. Wait a moment and refresh."
                : "SyneVan got your request but couldn't put this page together. " +
                  "The host phone or PC has the details under Settings, Sharing, Last error.";
            var bytes = Encoding.UTF8.GetBytes(
                "<!DOCTYPE html><html><head><meta charset=\"utf-8\">" +
                "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
                "<title>SyneVan</title></head><body style=\"font-family:sans-serif;background:#0B2A43;color:#EAF2F7;padding:24px\">" +
                "<h2>SyneVan</h2><p>" + HtmlEncode(message) + "</p></body></html>");
            // Length is set before writing, since it can't be set once the body has started.
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
            response.OutputStream.Close();
        }
        catch { }
    }

    /// <summary>
    /// Cancels first so the accept loop treats the exceptions from stopping as a stop; the finally
    /// block resets every address even if stopping throws.
    /// </summary>
    public static void Stop()
    {
        try
        {
            cts?.Cancel();
            listener?.Stop();
            listener?.Close();
            socketServer?.Stop();
        }
        catch { }
        finally
        {
            MdnsResponder.Stop();
            listener = null; socketServer = null; cts = null; Url = null; HostUrl = null; Port = 0; PortNote = null;
        }
    }

    // ----- page parts --------------------------------------------------------
    internal const int MaxMailSuggestions = 20;

    /// <summary>
    /// Sticky navigation bar of pill-shaped links, with the active link filled in.
    /// </summary>
    internal const string NavCss =
        ".nav{position:sticky;top:0;z-index:20;background:#0B2A43;display:flex;flex-wrap:wrap;gap:8px;align-items:center;padding:12px 0;margin-bottom:16px;border-bottom:1px solid #1F4B6B;}" +
        ".nav a{display:inline-block;padding:8px 16px;border-radius:999px;border:1px solid #1F4B6B;color:#EAF2F7;text-decoration:none;font-size:14px;font-weight:600;}" +
        ".nav a.active{background:#17BEB0;border-color:#17BEB0;color:#0B2A43;}";

    /// <summary>
    /// Hides the navigation bar when a page is printed.
    /// </summary>
    internal const string NavPrintCss = "@media print{.nav{display:none;}}";

    private const string AppleMarkSvg =
        "<svg viewBox=\"0 0 24 24\" width=\"18\" height=\"18\" fill=\"#FFFFFF\"><path d=\"M16.365 1.43c0 1.14-.415 2.07-1.246 2.79-.999.86-2.08 1.36-3.09 1.28-.12-1.1.43-2.06 1.24-2.79.99-.85 2.08-1.35 3.1-1.28zm3.9 16.02c-.5 1.14-.74 1.65-1.38 2.65-.9 1.4-2.16 3.15-3.73 3.16-1.4.02-1.76-.9-3.66-.89-1.9.01-2.3.9-3.7.89-1.57-.02-2.76-1.6-3.65-3-2.5-3.9-2.76-8.47-1.22-10.9.7-1.1 1.8-2.35 3.6-2.36 1.35-.02 2.62.9 3.63.9.99 0 2.6-1.11 4.39-.95.75.03 2.86.3 4.2 2.28-3.62 2.2-3.05 6.88.32 8.22z\"/></svg>";

    private const string PlayMarkSvg =
        "<svg viewBox=\"0 0 24 24\" width=\"18\" height=\"18\"><path fill=\"#00A0FF\" d=\"M3.5 1.8 13 12 3.5 22.2Z\"/><path fill=\"#00E676\" d=\"M3.5 1.8 17.2 9.8 13 12Z\"/><path fill=\"#FFCE00\" d=\"M17.2 9.8 21 12 17.2 14.2 13 12Z\"/><path fill=\"#FF3A44\" d=\"M13 12 17.2 14.2 3.5 22.2Z\"/></svg>";

    internal const string AppDownloadBannerCss =
        ".appbanner{display:flex;flex-wrap:wrap;align-items:center;gap:10px;background:#11314B;border:1px solid #1F4B6B;border-radius:12px;padding:8px 12px;margin:0 0 16px 0;font-size:12px;}" +
        ".appbanner-badge{display:inline-flex;align-items:center;gap:6px;background:#163A57;border:1px solid #1F4B6B;border-radius:8px;padding:5px 10px;color:#93AEC2;white-space:nowrap;}" +
        ".appbanner-badge-appstore{background:#000;border-color:#000;color:#EAF2F7;}" +
        ".appbanner-mark{display:block;height:18px;width:auto;}" +
        ".appbanner-note{color:#93AEC2;flex:1 1 200px;}";

    private const double HorizonViewPx = 520;
    private const double HorizonLinePx = 374.4;
    private const double HorizonSkyPx = 368.4;
    private const double HorizonWidthPx = 240;

    /// <summary>
    /// On a click inside an a.stepbtn link it stores the scroll position in sessionStorage, using
    /// capture so it runs before navigation; on the next load it restores that position once and
    /// removes it, falling back to 0 on an unparsable value.
    /// </summary>
    private const string KeepScrollScript =
        "<script>(function(){var K='jt-horizon-y';document.addEventListener('click',function(e){var t=e.target;if(!t||!t.closest)return;if(t.closest('a.stepbtn')){try{sessionStorage.setItem(K,String(window.scrollY||0));}catch(_){}}},true);try{var y=sessionStorage.getItem(K);if(y!==null){sessionStorage.removeItem(K);window.scrollTo(0,parseInt(y,10)||0);}}catch(_){}})();</script>";

    private const double SpeedStepKnots = 0.5;
    private const double MinViewSpeedKnots = 0.5;
    private const double MaxViewSpeedKnots = 30;
    private const double HeelStepDegrees = 5;
    private const double MinBeamPx = 4;
    private const double HullDetailMinPx = 40;

    // ----- diagnostics -------------------------------------------------------
    static int _connectionsReceived, _requestsAnswered, _requestsFailed, _acceptProblems;
    /// <summary>
    /// Accept problems since the last one that worked. Unlike <see cref="AcceptProblems"/> this comes
    /// back down once a request is taken again.
    /// </summary>
    static int _acceptFailingRun;

    /// <summary>
    /// Compared for equality in AcceptLoop, so the log entry is written once per failing run.
    /// </summary>
    internal const int AcceptTroubleAfter = 50;
    /// <summary>
    /// Upper bound on the accept back-off; 20 ms per failure reaches it at 250 failures in a row.
    /// </summary>
    private const int MaxAcceptWaitMs = 5000;
    static DateTime? _lastRequestAt;
    static string? _lastRequestProblem, _lastAcceptProblem;
    /// <summary>Keeps <see cref="RecordOnce"/> from writing the same failure over and over in a spin.</summary>
    static string? _lastRecordedKey;
    /// <summary>
    /// Paired with _lastRecordedKey and read and written only under DiagGate.
    /// </summary>
    static DateTime _lastRecordedAt;

    private const int PageBuildSeconds = 25;

    private const string PlainRouteRefusal =
        "The host phone now sends everything scrambled, and this version of SyneVan can't read that. " +
        "Update SyneVan on this phone, then ask whoever runs the boat for a fresh invite and join again with it.";
    /// <summary>
    /// Volatile reads pair with the Interlocked writes, so Settings sees current counts without
    /// taking the lock.
    /// </summary>
    internal static int ConnectionsReceived => Volatile.Read(ref _connectionsReceived);
    internal static int RequestsAnswered => Volatile.Read(ref _requestsAnswered);
    internal static int RequestsFailed => Volatile.Read(ref _requestsFailed);
    internal static int AcceptProblems => Volatile.Read(ref _acceptProblems);
    internal static DateTime? LastRequestAt
    {
        // A DateTime? has no atomic read, so it goes through the same lock as its writers.
        get { lock (DiagGate) return _lastRequestAt; }
    }
    internal static string? LastRequestProblem { get { lock (DiagGate) return _lastRequestProblem; } }
    internal static string? LastAcceptProblem { get { lock (DiagGate) return _lastAcceptProblem; } }
    internal static int AcceptFailingRun => Volatile.Read(ref _acceptFailingRun);
}
