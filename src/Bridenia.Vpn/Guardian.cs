/*
 * Runs the privileged background service that keeps a managed domain OpenVPN tunnel and per-user
 * extra tunnels running. The constructor loads embedded settings and the sealed state file. Run
 * then serves four pipe listeners and calls Tick every five seconds under gate. Tick passes
 * through a fixed series of checks before it rebuilds the domain profile from the selected machine
 * certificate and starts the desired tunnels: pending removal, portal approval, domain join,
 * runtime and ACL repair, then OpenVPN vendor health. The membership callback and the background
 * installer task also lock gate, because they touch the same tunnels, state and timers.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Bridenia.Vpn;

internal sealed partial class Guardian : IDisposable
{
    /// <summary>
    /// Serializes Tick, the membership callback and the vendor-install completion, which all read
    /// or change tunnels, state, domainDetail and the next* timers.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Kept separate from gate because Log is called both with and without gate held; this lock
    /// covers only the log file's rotation and append.
    /// </summary>
    private readonly object logGate = new();
    private readonly PackageSettings settings;
    private readonly PersistentState state;
    private readonly Tunnel domain;
    private readonly Dictionary<string, Tunnel> tunnels = [];
    /// <summary>
    /// In-memory tail of log lines. Log trims it to 100 entries, and Snapshot shows the last 30 to
    /// administrators only.
    /// </summary>
    private readonly ConcurrentQueue<string> recent = new();
    private readonly string privateRoot = Path.Combine(Wire.DataRoot, "Private");
    private readonly string programRoot = AppContext.BaseDirectory;
    private readonly string statePath;
    /// <summary>
    /// Due times for vendor repair, certificate/profile rebuild and protection repair.
    /// DateTime.MinValue, the default, means the step is due on the next tick, and several paths
    /// set it to force that.
    /// </summary>
    private DateTime nextRepair, nextCertificate, nextProtection;
    /// <summary>
    /// selectedThumbprint and lastProfile record what was last written, so Tick restarts the domain
    /// tunnel only when the certificate or the generated profile changes.
    /// </summary>
    private string certificate = "Not enrolled", domainDetail = "Starting…", selectedThumbprint = "", lastProfile = "";
    private bool joined, vendorRebootRequired;
    private readonly MembershipCache membership;
    /// <summary>
    /// Vendor file hashes copied from vendor-hashes.json after all of them first match. While the
    /// dictionary is non-empty, EnsureVendor rechecks these hashes every five minutes instead of
    /// rereading the resource.
    /// </summary>
    private readonly Dictionary<string, string> baseline = [];
    private DateTime nextHashCheck;
    /// <summary>
    /// Pending msiexec run. EnsureVendor will not start another while this task is incomplete.
    /// </summary>
    private Task? vendorInstall;
    private DateTime nextRuntimeCheck;
    /// <summary>
    /// Together with state.Automatic, decides whether Tick builds and starts the domain tunnel.
    /// </summary>
    private bool manualDomainRequested;
    /// <summary>
    /// Set when adapter setup fails. It makes EnsureVendor report the vendor install as unhealthy
    /// until an install finishes with exit code 0.
    /// </summary>
    private bool forceVendorRepair;
    private DateTime nextTrayCheck;
    private PasswordAccess passwordAccess;
    private readonly PortalAgent? portal;
    /// <summary>
    /// The last portal revision and admin hash seen, so passwordAccess and the certificate rebuild
    /// are reset once per change rather than on every tick.
    /// </summary>
    private int portalRevision;
    private string portalAdminHash = "";

    /// <summary>
    /// Order matters here. Settings are decoded and the endpoint validated before any directory is
    /// touched, and privateRoot is protected before state.bin is read from it. Adapter migration
    /// runs after state loads because it needs the stored profile ids. The closing Save writes
    /// state.bin even on first run.
    /// </summary>
    public Guardian()
    {
        settings = Wire.Decode<PackageSettings>(Encoding.UTF8.GetString(Resource("settings.json")));
        passwordAccess = new(settings);
        ProfilePolicy.ValidateEndpoint(settings.Endpoint, settings.Port);
        Native.ProtectDirectory(Wire.DataRoot, true);
        Native.ProtectDirectory(privateRoot, false, settings.AdminSid);
        if (settings.PortalUrl.Length > 0) portal = new(settings, privateRoot, Log);
        statePath = Path.Combine(privateRoot, "state.bin");
        // Native.Unseal reverses the Native.Seal applied in Save. With no file, a fresh
        // PersistentState is used.
        state = File.Exists(statePath) ? Wire.Decode<PersistentState>(Encoding.UTF8.GetString(Native.Unseal(File.ReadAllBytes(statePath)))) : new();
        domain = new("domain", settings.PortalUrl.Length == 0 ? "Domain VPN" : "Managed VPN", Log);
        AdapterMigration.Run(privateRoot, domain.AdapterName, state.Profiles.Select(p => p.Id));
        // The callback can arrive from RefreshActive, which Run calls outside gate, so it takes
        // gate before stopping the user's tunnels. It does nothing while the role still allows
        // profiles.
        membership = new(settings, (sid, role) =>
        {
            if (Roles.CanUseProfiles(role)) return;
            lock (gate) StopOwnedTunnels(sid);
        }, Log);
        Save();
    }

    /// <summary>
    /// Copies the whole manifest resource under the Bridenia.Vpn.Payload. prefix into memory. A
    /// missing resource throws InvalidDataException instead of returning null.
    /// </summary>
    internal static byte[] Resource(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Bridenia.Vpn.Payload." + name)
            ?? throw new InvalidDataException("Missing embedded payload: " + name);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Writes to a .new file, protects it, then moves it over state.bin. An interrupted write
    /// therefore leaves the previous state file in place, and protection is applied before the data
    /// takes the real name.
    /// </summary>
    private void Save()
    {
        var bytes = Native.Seal(Encoding.UTF8.GetBytes(Wire.Encode(state)));
        var temporary = statePath + ".new";
        File.WriteAllBytes(temporary, bytes);
        Native.ProtectFile(temporary, settings.AdminSid);
        File.Move(temporary, statePath, true);
    }

    public async Task Run(CancellationToken token)
    {
        Log("Guardian started. Privileged controls require the configured AD groups or certificate-only administrator password.");
        // Four listeners serve in parallel. Only the first is created with true passed to
        // Native.Pipe.
        var pipes = Enumerable.Range(0, 4).Select(index => Native.Pipe(index == 0)).ToArray();
        var workers = pipes.Select(pipe => Task.Run(() => Listen(pipe, token), token)).ToArray();
        Exception? exit = null;
        try
        {
            LegacyCleanup.Start(settings, Log, token);
            while (!token.IsCancellationRequested)
            {
                // Membership is refreshed before taking gate, so the callback's own lock cannot
                // deadlock against Tick.
                if (settings.RequireDomain) membership.RefreshActive();
                // Maintenance failures other than cancellation are shown in domainDetail and
                // logged, so one failing tick does not end the loop.
                try { lock (gate) Tick(); } catch (Exception e) when (e is not OperationCanceledException) { domainDetail = e.Message; Log("Maintenance: " + e.Message); }
                await Task.Delay(TimeSpan.FromSeconds(5), token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { exit = e; }
        // Disposing the pipes releases listeners blocked on them, so WhenAll can complete.
        foreach (var pipe in pipes) pipe.Dispose();
        // Worker exceptions are discarded only when shutdown was requested; otherwise they
        // propagate.
        try { await Task.WhenAll(workers); } catch when (token.IsCancellationRequested) { }
        // Rethrows the loop's failure with its original stack trace after cleanup.
        if (exit != null) ExceptionDispatchInfo.Capture(exit).Throw();
    }

    /// <summary>
    /// Sends one newline-terminated encoded reply, flushes it, then waits for one byte back (or end
    /// of stream) before returning, so the caller does not close the pipe until the client has
    /// responded.
    /// </summary>
    internal static async Task SendConfirmed(Stream pipe, Reply response, CancellationToken token)
    {
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(Wire.Encode(response) + "\n"), token);
        await pipe.FlushAsync(token);
        var ignored = new byte[1];
        await pipe.ReadAsync(ignored, token);
    }

    /// <summary>
    /// Reads 4096-byte chunks until a chunk contains a newline, keeping only the bytes before it.
    /// With full reads, a 5000-byte request followed by a newline buffers 4096 bytes, then 904 from
    /// the second chunk, giving 5000. A zero-length read means the client disconnected. The buffer
    /// may not exceed 786432 bytes.
    /// </summary>
    internal static async Task<string> ReadBounded(Stream stream, CancellationToken token)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int count, lineEnd;
        do
        {
            count = await stream.ReadAsync(chunk, token);
            if (count == 0) throw new IOException("Client disconnected.");
            lineEnd = Array.IndexOf(chunk, (byte)'\n', 0, count);
            buffer.Write(chunk, 0, lineEnd < 0 ? count : lineEnd);
            if (buffer.Length > 786432) throw new InvalidDataException("Request too large.");
        } while (lineEnd < 0);
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Role guards signal refusal with UnauthorizedAccessException, leaving the caller to report
    /// the message.
    /// </summary>
    private static void Admin(AccessRole role) { if (!Roles.CanAdminister(role)) throw new UnauthorizedAccessException("VPN administrator authorization is required to control the main VPN or remove this application."); }
    private static void User(AccessRole role) { if (!Roles.CanUseProfiles(role)) throw new UnauthorizedAccessException("VPN user or administrator authorization is required."); }
    /// <summary>
    /// Matches on both id and owner, so another user's profile id is refused exactly like an
    /// unknown id.
    /// </summary>
    private StoredProfile Owned(string id, string owner) => state.Profiles.FirstOrDefault(p => p.Id == id && p.OwnerSid == owner) ?? throw new UnauthorizedAccessException("This is not one of your additional profiles. The domain VPN cannot be changed through profile controls.");
    /// <summary>
    /// Builds the view for one caller. A stopped domain tunnel shows Waiting when it is wanted and
    /// the paused text otherwise. Only the caller's profiles are listed, and those without a tunnel
    /// appear as Disconnected. Portal settings, when present, override the endpoint and product
    /// name. Without a portal, an uninstall password is reported as required.
    /// </summary>
    private Snapshot Snapshot(AccessRole role, string sid)
    {
        var main = domain.View();
        if (!domain.Running) main = main with { State = state.Automatic || manualDomainRequested ? "Waiting" : "Paused by VPN administrator", Detail = domainDetail };
        var profiles = state.Profiles.Where(p => p.OwnerSid == sid).Select(p => tunnels.TryGetValue(p.Id, out var t) ? t.View() : new ConnectionView(p.Id, p.Name, "Disconnected", "", false, null)).ToList();
        var effective = portal?.Effective ?? settings;
        return new(role.ToString(), effective.Endpoint + ":" + effective.Port, joined, state.Automatic, certificate, main, profiles, role == AccessRole.Admin ? recent.TakeLast(30).ToArray() : [], effective.ProductName, !settings.RequireDomain, portal != null, portal?.Bound ?? false, portal?.UninstallPasswordRequired ?? true);
    }

    private void Tick()
    {
        // With a portal, membership in any domain counts as joined; without one, only the
        // configured domain counts.
        joined = portal != null ? Native.GetJoinedDomain().Length > 0 : Native.JoinedTo(settings.Domain);
        if (state.Removing && state.RemovalAuthorizedUntil > DateTime.UtcNow)
        {
            // Removal is an explicit Windows Installer operation. Do not recreate,
            // repair, or replace anything while the MSI is replacing the package.
            domainDetail = "Removal authorized; waiting for Windows Installer.";
            return;
        }
        // Once the authorization window has passed, the stale removal flag is cleared and
        // persisted so normal maintenance resumes.
        if (state.Removing) { state.Removing = false; Save(); }
        // The tray check runs every 30 seconds. Win32 and invalid-operation failures push the next
        // attempt back to two minutes.
        if (DateTime.UtcNow >= nextTrayCheck)
        {
            nextTrayCheck = DateTime.UtcNow.AddSeconds(30);
            try { TrayKeeper.Ensure(Path.Combine(programRoot, "BRIDENIA.Vpn.exe")); }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException) { nextTrayCheck = DateTime.UtcNow.AddMinutes(2); Log("Tray startup: " + e.Message); }
        }
        if (!settings.RequireDomain)
        {
            // Password grants are expired only in non-domain mode. Tunnels are stopped here only
            // when no portal is configured.
            foreach (var expiredSid in passwordAccess.Expire(DateTime.UtcNow))
                if (portal == null) StopOwnedTunnels(expiredSid);
        }
        if (portal != null)
        {
            portal.Poll(domain.View());
            // On a new portal revision or admin hash, password access is rebuilt from the portal's
            // settings and nextCertificate is reset so the profile is regenerated on this tick.
            if (portal.Revision != portalRevision || portal.Effective.AdminPasswordHash != portalAdminHash)
            {
                portalRevision = portal.Revision; portalAdminHash = portal.Effective.AdminPasswordHash;
                passwordAccess = new(portal.Effective); nextCertificate = DateTime.MinValue;
            }
            // An unapproved portal stops every tunnel and ends the tick, before any repair or
            // profile work.
            if (!portal.Approved) { domain.Stop(); foreach (var t in tunnels.Values) t.Stop(); domainDetail = portal.Detail; return; }
            portal.RestoreCertificate();
        }
        if (settings.RequireDomain && !joined) { domain.Stop(); foreach (var t in tunnels.Values) t.Stop(); domainDetail = "This PC must be joined to " + settings.Domain + "."; return; }
        if (DateTime.UtcNow >= nextRuntimeCheck)
        {
            RepairRuntime(); nextRuntimeCheck = DateTime.UtcNow.AddMinutes(5);
        }
        if (DateTime.UtcNow >= nextProtection)
        {
            // Repair ACL drift every five minutes rather than on every tick.
            Native.ProtectDirectory(programRoot, true, settings.AdminSid);
            Native.ProtectService(settings.AdminSid);
            // Sets service recovery to restart after 5, 15 and 60 seconds, with the failure count
            // reset after 86400 seconds.
            Processes.Run(Path.Combine(Environment.SystemDirectory, "sc.exe"), ["failure", Wire.ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/15000/restart/60000"], TimeSpan.FromSeconds(10));
            nextProtection = DateTime.UtcNow.AddMinutes(5);
        }
        var bin = OpenVpnBin();
        // Returns early while OpenVPN is missing, tampered with or being installed, so no tunnel
        // starts on an unhealthy install.
        if (!EnsureVendor(bin)) return;
        if (vendorRebootRequired) { domainDetail = "OpenVPN driver installation requires a reboot."; return; }
        var pilotProfile = Path.Combine(Path.GetDirectoryName(bin)!, "config-auto", "bridenia-domain.ovpn");
        // Without a portal, an existing pilot profile blocks this tunnel until AdoptPilot moves it
        // aside.
        if (settings.PortalUrl.Length == 0 && File.Exists(pilotProfile))
        {
            domainDetail = "An existing bridenia-domain pilot profile is still owned by OpenVPNService. A vpn-admin must adopt it from Administration before this app starts its own tunnel.";
            return;
        }
        if (state.Automatic || manualDomainRequested)
        {
            if (DateTime.UtcNow >= nextCertificate)
            {
                // The profile is rebuilt at most every 30 seconds, unless nextCertificate was
                // reset to MinValue.
                nextCertificate = DateTime.UtcNow.AddSeconds(30);
                try
                {
                    var certificateSettings = portal?.Effective ?? settings;
                    var (thumbprint, chain, summary) =
                        Certificates.Select(certificateSettings);
                    certificate = summary;
                    var directory = Path.Combine(privateRoot, "domain");
                    Native.ProtectDirectory(directory, false, settings.AdminSid);
                    var caPath = Path.Combine(directory, "ca.pem");
                    var profilePath = Path.Combine(directory, "domain.ovpn");
                    // The CA file is written first because the generated profile refers to caPath.
                    AtomicText(caPath, chain);
                    var content = ProfilePolicy.Domain(
                        certificateSettings, thumbprint, caPath, domain.AdapterName);
                    // Comparing the on-disk file as well as lastProfile makes an edited or deleted
                    // domain.ovpn trigger a rewrite.
                    if (selectedThumbprint != thumbprint || lastProfile != content ||
                        !File.Exists(profilePath) || File.ReadAllText(profilePath) != content)
                    {
                        // Stopping first means the tunnel restarts on the new profile rather than
                        // keeping the old one.
                        domain.Stop(); AtomicText(profilePath, content);
                        selectedThumbprint = thumbprint; lastProfile = content;
                        Log("Domain profile selected for the current computer certificate.");
                    }
                    try
                    {
                        domain.EnsureAdapter(Path.Combine(bin, "tapctl.exe"));
                    }
                    catch (InvalidOperationException)
                    {
                        // A failed adapter setup forces an immediate vendor repair.
                        forceVendorRepair = true;
                        nextRepair = DateTime.MinValue;
                        throw;
                    }
                    // Desired lets the else branch below relaunch the tunnel on ticks between
                    // rebuilds.
                    domain.Desired = true;
                    domain.Start(Path.Combine(bin, "openvpn.exe"), profilePath);
                    domainDetail = "Waiting for endpoint connectivity.";
                }
                catch (Exception e) when (e is InvalidOperationException or
                    CryptographicException or IOException)
                {
                    // Any certificate, file or adapter failure leaves the domain tunnel stopped,
                    // with the reason shown.
                    domain.Stop();
                    certificate = "Certificate unavailable"; domainDetail = e.Message;
                }
            }
            else if (domain.Desired && !domain.Running && selectedThumbprint.Length > 0)
            {
                // Relaunch the last selected profile without rebuilding it on
                // every maintenance tick.
                domain.Start(Path.Combine(bin, "openvpn.exe"), Path.Combine(privateRoot, "domain", "domain.ovpn"));
            }
        }
        foreach (var profile in state.Profiles)
        {
            // Only profiles that already have a tunnel marked Desired are written and started.
            if (!tunnels.TryGetValue(profile.Id, out var tunnel) || !tunnel.Desired) continue;
            var directory = Path.Combine(privateRoot, profile.Id); Native.ProtectDirectory(directory, false, settings.AdminSid);
            var path = Path.Combine(directory, "client.ovpn"); var credentialsPath = Path.Combine(directory, "credentials.txt");
            // The credentials file is written only when the profile uses the placeholder.
            if (profile.Content.Contains("{{CREDENTIALS}}", StringComparison.Ordinal)) AtomicText(credentialsPath, profile.Username + "\n" + profile.Password + "\n");
            // The placeholder becomes a quoted path with forward slashes, for example
            // C:\x\credentials.txt becomes "C:/x/credentials.txt". The appended directives bind
            // the tunnel to its own adapter, select tap-windows6, disable DCO and set connection
            // retries.
            var content = profile.Content.Replace("{{CREDENTIALS}}", "\"" + credentialsPath.Replace('\\', '/') + "\"") + "\ndev-node \"" + tunnel.AdapterName + "\"\nwindows-driver tap-windows6\ndisable-dco\nconnect-retry 2 10\n";
            AtomicText(path, content); tunnel.EnsureAdapter(Path.Combine(bin, "tapctl.exe"));
            tunnel.Start(Path.Combine(bin, "openvpn.exe"), path);
        }
    }

    private string OpenVpnBin()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OpenVPN");
        // Falls back to Program Files\OpenVPN\bin when the registry key or its bin_dir value is
        // absent or not a string.
        return key?.GetValue("bin_dir") as string ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OpenVPN", "bin");
    }

    /// <summary>
    /// The manifest maps relative paths to SHA-256 hex. Convert.ToHexString produces uppercase, so
    /// manifest values must be uppercase to match. Matching files are skipped; mismatched ones are
    /// restored from Recovery.zip after the entry's own hash is verified.
    /// </summary>
    private void RepairRuntime()
    {
        var manifestPath = Path.Combine(programRoot, "recovery-manifest.json"); var archive = Path.Combine(programRoot, "Recovery.zip");
        if (!File.Exists(manifestPath) || !File.Exists(archive)) { Log("Master-app recovery cache is missing. Repair the BRIDENIA VPN MSI from its deployment source."); return; }
        var manifest = Wire.Decode<Dictionary<string, string>>(File.ReadAllText(manifestPath));
        using var zip = ZipFile.OpenRead(archive);
        foreach (var file in manifest)
        {
            var destination = Path.GetFullPath(Path.Combine(programRoot, file.Key));
            // The trailing separator keeps a sibling folder such as "<programRoot>X", and any ..\
            // escape, from passing the containment check.
            if (!destination.StartsWith(Path.GetFullPath(programRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid recovery path.");
            if (File.Exists(destination) && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(destination))) == file.Value) continue;
            var entry = zip.GetEntry(file.Key.Replace('\\', '/')) ?? throw new InvalidDataException("Missing recovery entry.");
            using var source = entry.Open(); using var buffer = new MemoryStream();
            source.CopyTo(buffer); var bytes = buffer.ToArray();
            if (Convert.ToHexString(SHA256.HashData(bytes)) != file.Value) throw new InvalidDataException("Recovery payload integrity check failed.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            try { File.WriteAllBytes(destination, bytes); Log("Restored master-app component: " + Path.GetFileName(destination)); }
            catch (IOException) { Log("A running component needs replacement. Schedule an authorized MSI repair: " + Path.GetFileName(destination)); }
        }
    }

    private bool EnsureVendor(string bin)
    {
        string[] critical =
        [
            "openvpn.exe", "tapctl.exe", "libcrypto-3-x64.dll", "libssl-3-x64.dll",
            "libpkcs11-helper-1.dll", "vcruntime140.dll"
        ];
        // A forced repair or any missing critical file makes the install unhealthy, and the hash
        // checks are skipped.
        var healthy = !forceVendorRepair && critical.All(name => File.Exists(Path.Combine(bin, name)));
        if (healthy && baseline.Count > 0 && DateTime.UtcNow >= nextHashCheck)
        {
            healthy = baseline.All(pair => File.Exists(Path.Combine(bin, pair.Key)) &&
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(bin, pair.Key)))) == pair.Value);
            nextHashCheck = DateTime.UtcNow.AddMinutes(5);
        }
        // The first healthy pass checks every file in vendor-hashes.json and caches the hashes in
        // baseline only if all of them match.
        if (healthy && baseline.Count == 0)
        {
            var expected = Wire.Decode<Dictionary<string, string>>(Encoding.UTF8.GetString(Resource("vendor-hashes.json")));
            healthy = expected.All(pair => File.Exists(Path.Combine(bin, pair.Key)) &&
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(bin, pair.Key)))) == pair.Value);
            if (healthy) foreach (var pair in expected) baseline[pair.Key] = pair.Value;
        }
        if (healthy) { return true; }
        // All tunnels are stopped whenever the vendor install is unhealthy, even when the repair
        // itself is throttled.
        domain.Stop(); foreach (var t in tunnels.Values) t.Stop();
        domainDetail = "Installing or repairing OpenVPN from the offline payload…";
        // Repairs are attempted at most every two minutes and never while a previous install task
        // is still running.
        if (DateTime.UtcNow < nextRepair || vendorInstall is { IsCompleted: false }) return false;
        nextRepair = DateTime.UtcNow.AddMinutes(2);
        var msi = Resource("OpenVPN.msi");
        // The embedded installer must match VendorSha256 before it is cached and run.
        if (Convert.ToHexString(SHA256.HashData(msi)) != settings.VendorSha256) throw new InvalidDataException("Vendor installer integrity check failed.");
        var cache = Path.Combine(privateRoot, "OpenVPN.msi");
        AtomicBytes(cache, msi);
        vendorInstall = Task.Run(() =>
        {
            try
            {
                var args = new List<string> { "/i", cache, "/qn", "/norestart", "ADDLOCAL=" + settings.VendorFeatures, "REINSTALLMODE=vomus", "/L*v", Path.Combine(privateRoot, "vendor-install.log") };
                // Only for an existing binary directory require every file to
                // be replaced; new installs omit REINSTALL entirely.
                if (Directory.Exists(bin)) args.Add("REINSTALL=ALL");
                var code = Processes.Run(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), args, TimeSpan.FromMinutes(5));
                lock (gate)
                {
                    // 1618 retries after ten seconds, and 3010 latches vendorRebootRequired.
                    // Success clears the forced repair and the baseline, so hashes are
                    // re-established from the resource on the next check.
                    if (code == 1618) { nextRepair = DateTime.UtcNow.AddSeconds(10); domainDetail = "Waiting for the current Windows Installer transaction to finish."; }
                    else if (code == 3010) { vendorRebootRequired = true; domainDetail = "OpenVPN driver installation requires a reboot."; }
                    else if (code != 0) domainDetail = "OpenVPN installation failed, code " + code + ". See the protected vendor-install.log.";
                    else { forceVendorRepair = false; baseline.Clear(); nextRepair = DateTime.UtcNow; Log("OpenVPN offline installation/repair completed."); }
                }
            }
            catch (Exception e) { lock (gate) domainDetail = e.Message; Log("Offline repair failed: " + e.Message); }
        });
        return false;
    }

    /// <summary>
    /// Stops OpenVPNService if it was running, renames the pilot profile with a UTC timestamp
    /// suffix, and restarts the service in finally even when the rename fails. nextCertificate is
    /// then reset so the next tick builds this service's own profile.
    /// </summary>
    private void AdoptPilot()
    {
        var config = Path.Combine(Path.GetDirectoryName(OpenVpnBin())!, "config-auto", "bridenia-domain.ovpn");
        if (!File.Exists(config)) return;
        // Stop the owning OpenVPNService before sidelining the pilot configuration.
        using var service = new System.ServiceProcess.ServiceController("OpenVPNService");
        bool wasRunning = service.Status == System.ServiceProcess.ServiceControllerStatus.Running;
        if (wasRunning) { service.Stop(); service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)); }
        try { File.Move(config, config + ".adopted-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".bak"); }
        finally { if (wasRunning) service.Start(); }
        nextCertificate = DateTime.MinValue;
        Log("Existing pilot profile archived. Other OpenVPNService profiles were retained.");
    }

    private void AtomicText(string path, string text) => AtomicBytes(path, Encoding.UTF8.GetBytes(text));
    /// <summary>
    /// Refuses reparse-point paths and skips the write when the content is unchanged. Otherwise it
    /// uses the same write-protect-move sequence as Save.
    /// </summary>
    private void AtomicBytes(string path, byte[] bytes)
    {
        Native.RejectReparsePath(path);
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) return;
        var temporary = path + ".new";
        File.WriteAllBytes(temporary, bytes);
        Native.ProtectFile(temporary, settings.AdminSid);
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Lines carry local time. Once the file exceeds 5 MiB it is moved to .previous, overwriting
    /// any earlier one, so at most two log files exist.
    /// </summary>
    private void Log(string message)
    {
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;
        recent.Enqueue(line);
        while (recent.Count > 100) recent.TryDequeue(out _);
        lock (logGate)
        {
            var logPath = Path.Combine(privateRoot, "guardian.log");
            if (File.Exists(logPath) && new FileInfo(logPath).Length > 5 * 1024 * 1024) File.Move(logPath, logPath + ".previous", true);
            File.AppendAllText(logPath, line + Environment.NewLine);
        }
    }

    /// <summary>
    /// Disposes the domain tunnel and every extra tunnel; the pipes are disposed by Run instead.
    /// </summary>
    public void Dispose() { domain.Dispose(); foreach (var tunnel in tunnels.Values) tunnel.Dispose(); }
}
