/*
 * Runs an embedded repair script in a hidden process, at most about once an hour, to check a
 * portal for updates. The constructor sets the first check 2 to 5 minutes out. Each call to Check
 * that reaches that time moves the next one 60 to 69 minutes out before doing any work. The script
 * is copied from the assembly's resources into an Updater folder under the private root and given
 * the portal URL and pinned thumbprint. The process is started but not awaited, and the expected
 * launch failures are logged rather than thrown.
 */
using System.Diagnostics;
using System.Reflection;

namespace Bridenia.Vpn;

internal sealed class PortalUpdater
{
    private readonly PackageSettings settings;
    private readonly string privateRoot;
    private readonly Action<string> log;
    /// <summary>
    /// UTC time before which Check returns at once; Random.Shared.Next(n) adds 0 to n-1 extra
    /// minutes.
    /// </summary>
    private DateTime next;
    public PortalUpdater(PackageSettings settings, string privateRoot, Action<string> log)
    {
        this.settings = settings; this.privateRoot = privateRoot; this.log = log;
        next = DateTime.UtcNow.AddMinutes(2 + Random.Shared.Next(4));
    }
    internal void Check()
    {
        if (DateTime.UtcNow < next) return;
        // Rescheduling happens before the try, so a failed attempt also waits for the next hourly
        // slot instead of retrying on every call.
        next = DateTime.UtcNow.AddMinutes(60 + Random.Shared.Next(10));
        try
        {
            // Only an absolute https URL and a 40-character thumbprint pass. Only the thumbprint's
            // length is checked here. Any other value throws InvalidDataException, which the catch
            // below logs.
            if (!Uri.TryCreate(settings.PortalUrl, UriKind.Absolute, out var portal) || portal.Scheme != Uri.UriSchemeHttps || settings.SigningThumbprint.Length != 40)
                throw new InvalidDataException("Automatic updates require HTTPS and a pinned signing publisher.");
            var directory = Path.Combine(privateRoot, "Updater");
            Native.ProtectDirectory(directory, false);
            var script = Path.Combine(directory, "ClientRepair.ps1");
            Native.RejectReparsePath(script);
            // The script is rewritten from the resource on every run, and File.Create truncates
            // any copy already there.
            using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Bridenia.Vpn.Payload.ClientRepair.ps1") ?? throw new IOException("Embedded updater is missing."))
            using (var target = File.Create(script)) source.CopyTo(target);
            Native.ProtectFile(script);
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
            { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script, "-Portal", settings.PortalUrl,
                "-ExpectedPublisher", settings.SigningThumbprint, "-CheckForUpdates" }) startInfo.ArgumentList.Add(argument);
            // Disposing the Process object only releases this handle; it neither waits for the
            // script nor stops it.
            using var process = Process.Start(startInfo) ?? throw new IOException("Cannot launch the updater.");
            log("Automatic update check launched; results are in its protected Updater folder. Saved VPN pause is preserved.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidDataException)
        {
            // Only these four exception types are logged; any other exception reaches the caller.
            log("Automatic update check could not start: " + ex.Message);
        }
    }
}
