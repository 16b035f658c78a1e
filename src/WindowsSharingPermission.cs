using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace SyneVan;

/// <summary>What an elevated step came back with, kept apart from "did Windows execute it at all".</summary>
internal sealed record SharingPermissionResult(SharingPermissionOutcome Outcome, string Detail);

/// <summary>
/// Opens the firewall rule that Sharing mode needs, through Windows' own UAC prompt.
///
/// The rule is TCP only. It applies on private and domain networks and only to the local subnet.
///
/// The whole step runs in one elevated process. It removes our named rule and this program's own
/// inbound block rules, then adds the allow rule, so UAC asks only once.
/// </summary>
internal static class WindowsSharingPermission
{
    internal const string FirewallRuleName = "SyneVan-dashboard";
    private const int ErrorCancelledByUser = 1223;

    /// <summary>
    /// For example, PortRange(8080, 3) gives "8080-8082". A count of 1 or less gives just "8080".
    /// </summary>
    private static string PortRange(int firstPort, int count) =>
        count > 1 ? $"{firstPort}-{firstPort + count - 1}" : firstPort.ToString();

    internal static string FirewallRuleCommand(int firstPort, int count) =>
        $"netsh advfirewall firewall add rule name={FirewallRuleName} dir=in action=allow " +
        $"protocol=TCP localport={PortRange(firstPort, count)} profile=private,domain remoteip=localsubnet";

    internal static string? ProgramPath => Environment.ProcessPath;

    /// <summary>
    /// Inside a single-quoted PowerShell string, a quote is escaped by doubling it. So O'Neil
    /// becomes 'O''Neil', and nothing in the path is expanded.
    /// </summary>
    internal static string PowerShellLiteral(string text) => "'" + text.Replace("'", "''") + "'";

    // Windows may report the application filter's path with environment variables in it.
    // The filter's path is expanded before it is compared with the running process's path.
    internal static string ThisProgramsFilters(string program) =>
        "@(Get-NetFirewallApplicationFilter -ErrorAction SilentlyContinue | Where-Object { " +
        "[Environment]::ExpandEnvironmentVariables([string]$_.Program) -eq " + PowerShellLiteral(program) + " })";

    // Only inbound block rules whose program is this process path are removed; other rules stay untouched.
    // A failed removal makes the script exit with 1.
    internal static string RemoveBlockRulesScript(string program) =>
        "try { $f = " + ThisProgramsFilters(program) + "; if ($f.Count -gt 0) { " +
        "$f | Get-NetFirewallRule | Where-Object { $_.Direction -eq 'Inbound' -and $_.Action -eq 'Block' } " +
        "| Remove-NetFirewallRule -ErrorAction Stop } } catch { exit 1 }";

    private static string PowerShellPath => Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    private static string EncodedPowerShell(string script) =>
        "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
        Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

    // Block rules are removed only when our own exe is known. Deleting a rule that doesn't exist is harmless.
    internal static string ElevatedCommandLine(int firstPort, int count)
    {
        // Deleting by name first means that repeating the request replaces our rule instead of
        // adding a duplicate.
        var lines = new List<string> { $"netsh advfirewall firewall delete rule name={FirewallRuleName}" };
        if (ProgramPath is { Length: > 0 } program)
            lines.Add("\"" + PowerShellPath + "\" " + EncodedPowerShell(RemoveBlockRulesScript(program)));
        lines.Add(FirewallRuleCommand(firstPort, count));
        // " & " makes cmd run every step even when an earlier one fails. The exit code seen by
        // RunElevatedAsync is therefore that of the last step, the add rule.
        return string.Join(" & ", lines);
    }

    internal static string ManualCommandsText(int firstPort, int count) => FirewallRuleCommand(firstPort, count);

    internal static string ManualInstructions(int firstPort, int count) =>
        "To allow it yourself, open Command Prompt as administrator and run this line (it is on the clipboard, so you can paste it):\n\n"
        + ManualCommandsText(firstPort, count)
        + "\n\nIf Windows has a rule blocking SyneVan itself, take it away in Windows Security > Firewall & network protection > Allow an app through firewall: find SyneVan and tick Private.";

    internal static string ManualFirewallInstructions(int firstPort, int count) => ManualInstructions(firstPort, count);

    // One elevated step covers the rule removals and the allow rule.
    internal static Task<SharingPermissionResult> RequestAsync(int firstPort, int count) =>
        RunElevatedAsync(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /c " + ElevatedCommandLine(firstPort, count));

    // Makes the connection's category Private, because the firewall rule above applies only to Private
    // and Domain networks. The connection is addressed by its interface index.
    internal static string MakePrivateScript(int interfaceIndex)
    {
        // An interface index is an int, so interpolating it cannot inject script. -ErrorAction
        // Stop turns a refusal into exit 1, which RunElevatedAsync reports as Failed.
        return $"try {{ Set-NetConnectionProfile -InterfaceIndex {interfaceIndex} -NetworkCategory Private -ErrorAction Stop }} catch {{ exit 1 }}";
    }

    internal static Task<SharingPermissionResult> MakeNetworkPrivateAsync(int interfaceIndex) =>
        interfaceIndex <= 0
            ? Task.FromResult(new SharingPermissionResult(SharingPermissionOutcome.Failed,
                "Windows didn't say which network this is"))
            : RunElevatedAsync(PowerShellPath, EncodedPowerShell(MakePrivateScript(interfaceIndex)));

    // Runs the step through UAC ("runas"). Exit code 0 means Granted. A cancelled prompt means Declined.
    private static async Task<SharingPermissionResult> RunElevatedAsync(string fileName, string arguments)
    {
        try
        {
            var info = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Process.Start blocks while the UAC prompt is shown, so it is moved off the calling
            // thread.
            using var process = await Task.Run(() => Process.Start(info));
            if (process is null) return new SharingPermissionResult(SharingPermissionOutcome.Failed, "Windows did not start the step.");
            await process.WaitForExitAsync();
            return process.ExitCode == 0
                ? new SharingPermissionResult(SharingPermissionOutcome.Granted, "")
                : new SharingPermissionResult(SharingPermissionOutcome.Failed, $"Windows reported error {process.ExitCode}");
        }
        catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelledByUser)
        {
            return new SharingPermissionResult(SharingPermissionOutcome.Declined, "");
        }
        catch (Exception e)
        {
            return new SharingPermissionResult(SharingPermissionOutcome.Failed, e.Message);
        }
    }
}
