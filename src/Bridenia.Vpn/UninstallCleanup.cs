/*
 * Stops running copies of BRIDENIA.Vpn.exe from this install folder. Run then removes the managed
 * network adapters with OpenVPN's tapctl.exe and deletes the machine-wide data folder.
 * CloseUserInterfaces closes only instances in user sessions, while Run also stops those in
 * session 0 and refuses to start unless it runs as LocalSystem. In Run, a failed adapter removal,
 * a wrong target path or a link in the data tree throws before the recursive delete.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Bridenia.Vpn;

static class UninstallCleanup
{
    internal static void CloseUserInterfaces()
    {
        var selected = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "BRIDENIA.Vpn.exe"));
        foreach (var process in Process.GetProcessesByName("BRIDENIA.Vpn"))
        {
            using (process)
            {
                // Session 0 holds non-interactive processes, so only copies running in user
                // sessions are closed here.
                if (process.Id == Environment.ProcessId || process.SessionId == 0) continue;
                try
                {
                    // Comparing full paths leaves same-named executables from other folders alone.
                    // A process that has exited or whose module cannot be read throws, and is
                    // skipped by the catches below.
                    if (!string.Equals(process.MainModule?.FileName, selected, StringComparison.OrdinalIgnoreCase)) continue;
                    process.Kill(entireProcessTree: true);
                    // Waits at most five seconds; a process still running after that is not
                    // reported.
                    process.WaitForExit(5000);
                }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
            }
        }
    }

    internal static void Run()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (identity.User?.Value != "S-1-5-18") throw new UnauthorizedAccessException("Cleanup runs only through elevated Windows Installer servicing.");
        var selected = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "BRIDENIA.Vpn.exe"));
        foreach (var process in Process.GetProcessesByName("BRIDENIA.Vpn"))
        {
            using (process)
            {
                if (process.Id == Environment.ProcessId) continue;
                try
                {
                    if (!string.Equals(process.MainModule?.FileName, selected, StringComparison.OrdinalIgnoreCase)) continue;
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5000);
                }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
            }
        }
        var tap = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OpenVPN", "bin", "tapctl.exe");
        // Matches the two fixed names or "BRIDENIA " plus eight lowercase hex digits, such as
        // "BRIDENIA 0a1b2c3d". ToArray takes the list before any adapter is deleted.
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(adapter => adapter.Name is "BRIDENIA Domain VPN" or "BRIDENIA Domain VPN Compatible" || Regex.IsMatch(adapter.Name, "^BRIDENIA [0-9a-f]{8}$")).ToArray())
        {
            if (!Guid.TryParse(adapter.Id, out var instance)) throw new IOException("Cannot identify the managed adapter for cleanup.");
            if (!File.Exists(tap)) throw new IOException("Restore the OpenVPN engine before removing its managed adapters.");
            // Format "B" passes the adapter GUID in braces, and any nonzero exit code stops the
            // cleanup.
            if (Processes.Run(tap, new[] { "delete", instance.ToString("B") }, TimeSpan.FromSeconds(30)) != 0) throw new IOException("Managed adapter removal failed: " + adapter.Name);
        }

        var target = Path.GetFullPath(Wire.DataRoot);
        var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIDENIA", "VPN");
        // The recursive delete can only reach ProgramData\BRIDENIA\VPN, compared without regard to
        // case.
        if (!target.Equals(Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid cleanup target.");
        if (!Directory.Exists(target)) return;
        Native.RejectReparsePath(target);
        PortalAgent.Cleanup(Path.Combine(target, "Private"));
        var directories = new Stack<string>(); directories.Push(target);
        // This depth-first walk checks every entry first, so Directory.Delete runs only on a tree
        // that contains no reparse points.
        while (directories.TryPop(out var directory)) foreach (var item in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(item);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Unexpected link in managed data; cleanup stopped.");
            if ((attributes & FileAttributes.Directory) != 0) directories.Push(item);
        }
        Directory.Delete(target, recursive: true);
    }
}
