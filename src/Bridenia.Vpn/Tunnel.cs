/*
 * Runs one VPN child process over its own network adapter and tracks its state. Start launches the
 * executable with the config, a free loopback management port and a fresh random password file
 * beside the config. It places the process in a job, and output lines update State and Detail.
 * Stop sends SIGTERM through the management port and force-kills the process after 3 seconds. An
 * exit sets NextAttempt 10 seconds ahead, which Start honours and Stop clears. Desired is cleared
 * by Stop and otherwise only stored. Processes.Run runs a helper with a timeout and returns its
 * exit code.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using System.Text;

namespace Bridenia.Vpn;

internal sealed class Tunnel : IDisposable
{
    private Process? process;
    private SafeFileHandle? job;
    private string managementPassword = "";
    private readonly Action<string> log;
    private readonly bool tapDriver;
    private int managementPort;
    public string Id { get; }
    public string Name { get; }
    public string AdapterName { get; }
    public string State { get; private set; } = "Disconnected";
    public string Detail { get; private set; } = "";
    public bool Running => process is not null && !process.HasExited;
    public bool Desired { get; set; }
    public DateTime NextAttempt { get; private set; }

    public Tunnel(string id, string name, Action<string> logger, bool tapDriver = false)
    {
        Id = id; Name = name; log = logger; this.tapDriver = tapDriver;
        // The "domain" tunnel has a fixed name, with a separate name for the TAP driver. Other ids
        // use their first eight characters, so "a1b2c3d4-..." becomes "BRIDENIA a1b2c3d4", and a
        // shorter id throws ArgumentOutOfRangeException.
        AdapterName = id == "domain" ? tapDriver ? "BRIDENIA Domain VPN Compatible" : "BRIDENIA Domain VPN" : "BRIDENIA " + id[..8];
    }

    public void EnsureAdapter(string tapctl)
    {
        // An adapter is matched by exact name and reused as it is.
        if (NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == AdapterName)) return;
        // The hardware id picks the driver. A nonzero exit throws InvalidOperationException, and
        // passing 45 seconds throws TimeoutException from Processes.Run.
        if (Processes.Run(tapctl, ["create", "--hwid", tapDriver ? "tap0901" : "ovpn-dco", "--name", AdapterName], TimeSpan.FromSeconds(45)) != 0)
            throw new InvalidOperationException("Could not create the dedicated OpenVPN adapter. Check the driver installation.");
    }

    public void Start(string executable, string config)
    {
        // Does nothing while the process runs or before the retry time set by an exit.
        if (Running || DateTime.UtcNow < NextAttempt) return;
        State = "Connecting"; Detail = "Resolving endpoint and authenticating…";
        var startInfo = new ProcessStartInfo(executable)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
          WorkingDirectory = Path.GetDirectoryName(config)! };
        startInfo.ArgumentList.Add("--config"); startInfo.ArgumentList.Add(config);
        // Binding to port 0 makes the system choose a free port; the listener is stopped so the
        // child can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        managementPort = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        // 32 random bytes give a 64-character hex password, new on each start and needed later by
        // Stop.
        managementPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var passwordPath = Path.Combine(Path.GetDirectoryName(config)!, "control-password.txt");
        File.WriteAllText(passwordPath, managementPassword + "\n");
        Native.ProtectFile(passwordPath);
        foreach (var argument in new[] { "--management", "127.0.0.1", managementPort.ToString(), passwordPath }) startInfo.ArgumentList.Add(argument);
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, args) => Observe(args.Data);
        process.ErrorDataReceived += (_, args) => Observe(args.Data);
        // Runs when the child exits, including after Stop, whose own NextAttempt and State writes
        // may come before or after this handler.
        process.Exited += (_, _) => { State = "Disconnected"; Detail = "Connection process exited; retrying automatically if enabled."; NextAttempt = DateTime.UtcNow.AddSeconds(10); };
        process.Start();
        // The previous job is released before a new one is made. If that fails, the new process is
        // killed and the earlier process field is left as it was.
        try { job?.Dispose(); job = Native.KillJob(process.Handle); }
        catch
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
            throw;
        }
        this.process?.Dispose();
        this.process = process;
        // Output reading starts only after the handlers are attached and the process is stored.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    private void Observe(string? line)
    {
        if (string.IsNullOrEmpty(line)) return;
        log("[" + Name + "] " + line);
        // The first matching phrase wins. Lines containing ERROR change only Detail, cut to 240
        // characters.
        if (line.Contains("Initialization Sequence Completed")) { State = "Connected"; Detail = "Authenticated tunnel established."; }
        else if (line.Contains("process restarting") || line.Contains("Inactivity timeout") || line.Contains("Cannot resolve")) { State = "Reconnecting"; Detail = line.Length > 240 ? line[..240] : line; }
        else if (line.Contains("AUTH_FAILED")) { State = "Authentication failed"; Detail = "Check the imported connection credentials."; }
        else if (line.Contains("ERROR", StringComparison.OrdinalIgnoreCase) || line.Contains("Cannot load certificate")) Detail = line.Length > 240 ? line[..240] : line;
    }

    public void Stop()
    {
        Desired = false;
        if (Running)
        {
            try
            {
                // The management interface expects the password line first, then the command.
                // Shutting down the send side ends the input, and any connect or write failure
                // falls through to the kill below.
                using var client = new TcpClient(); client.ConnectAsync(IPAddress.Loopback, managementPort).WaitAsync(TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
                using var stream = client.GetStream();
                stream.Write(Encoding.ASCII.GetBytes(managementPassword + "\nsignal SIGTERM\n"));
                client.Client.Shutdown(SocketShutdown.Send);
                process!.WaitForExit(3000);
            }
            catch (Exception ex) when (ex is IOException or SocketException or TimeoutException or InvalidOperationException) { }
            // Kill(true) ends the whole process tree when the graceful stop did not finish within
            // 3 seconds.
            if (Running) { process!.Kill(true); process.WaitForExit(3000); }
        }
        // MinValue lets the next Start run at once.
        NextAttempt = DateTime.MinValue; State = "Disconnected"; Detail = "";
    }

    public ConnectionView View()
    {
        string? address = null;
        try
        {
            // An address is only looked up while Connected: the first IPv4 unicast address on the
            // adapter, otherwise null.
            if (State == "Connected")
                address = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == AdapterName)
                    ?.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
        }
        catch (NetworkInformationException) { }
        return new(Id, Name, State, Detail, Running, address);
    }

    [SuppressMessage("Design", "CA1063:Implement IDisposable Correctly", Justification = "Sealed owner-only tunnel releases its child job and process explicitly.")]
    public void Dispose()
    {
        // Stop runs first, so the child is asked to exit before its job and process handles are
        // released.
        Stop();
        job?.Dispose();
        process?.Dispose();
    }
}

internal static class Processes
{
    /// <summary>
    /// Runs a helper without a window and returns its exit code.
    /// </summary>
    public static int Run(string executable, IEnumerable<string> arguments, TimeSpan timeout)
    {
        var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new IOException("Could not launch " + Path.GetFileName(executable));
        // On timeout, the helper's whole process tree is killed and TimeoutException is thrown
        // instead of returning an exit code.
        if (!process.WaitForExit((int)timeout.TotalMilliseconds)) { process.Kill(true); throw new TimeoutException("Operation timed out: " + Path.GetFileName(executable)); }
        return process.ExitCode;
    }
}
