/*
 * Entry point that dispatches on command-line switches. Diagnostic and test switches run and
 * return an exit code, and --service hosts GuardianService. The cleanup switches run uninstall
 * steps, and --authorize-uninstall asks the background service for permission over the pipe. With
 * none of these, the interactive window runs as a single instance per user. Rpc sends one encoded
 * request line and reads one reply line. Any failure returns 1: console switches print the full
 * exception, service and uninstall-cleanup runs stay silent, and the rest show a message box.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows.Forms;

namespace Bridenia.Vpn;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Checks run in order and the first match wins. Contains matches a switch anywhere in
            // args, but list patterns such as ["--test-import", var test] match only exactly two
            // arguments.
            if (args.Contains("--test-hardware"))
            {
                var ids = HardwareFingerprint.Ids;
                Console.WriteLine("Hardware identifiers available: " + ids.Length);
                // Exit code 0 only when at least one hardware identifier is found.
                return ids.Length > 0 ? 0 : 1;
            }
            if (args.Contains("--test-certificate-policy"))
            {
                PackageDiagnostics.TestCertificatePolicy();
                return 0;
            }
            if (args is ["--test-legacy-cleanup", var cleanupTest])
            {
                LegacyCleanup.Test(cleanupTest);
                return 0;
            }
            if (args.Contains("--verify-package")) return PackageDiagnostics.Verify();
            if (args.Contains("--test-pipe"))
            {
                PackageDiagnostics.TestPipe().GetAwaiter().GetResult();
                return 0;
            }
            if (args is ["--test-import", var test])
            {
                PackageDiagnostics.TestImport(test).GetAwaiter().GetResult();
                return 0;
            }
            if (args.Contains("--status"))
            {
                Console.WriteLine(Wire.Encode(Rpc.Call(new Request("status"))));
                return 0;
            }
            if (args is ["--make-icon", var icon])
            {
                PackageDiagnostics.MakeIcon(icon);
                return 0;
            }
            if (args is ["--preview", var path])
            {
                ApplicationConfiguration.Initialize();
                PackageDiagnostics.Preview(path);
                return 0;
            }
            if (args.Contains("--service")) { ServiceBase.Run(new GuardianService()); return 0; }
            if (args.Contains("--validate-legacy-cleanup")) { LegacyCleanup.Prepare(); return 0; }
            if (args.Contains("--complete-legacy-cleanup")) { LegacyCleanup.Complete(); return 0; }
            if (args.Contains("--cleanup-uninstall")) { UninstallCleanup.Run(); return 0; }
            if (args.Contains("--authorize-uninstall"))
            {
                using (var current = WindowsIdentity.GetCurrent())
                {
                    // S-1-5-18 is the LocalSystem SID, so a system-account run closes the user
                    // windows without asking the service.
                    if (current.User?.Value == "S-1-5-18") { UninstallCleanup.CloseUserInterfaces(); return 0; }
                    var status = Rpc.Call(new Request("status")).Status;
                    // A portal-managed install that does not require an uninstall password needs
                    // no further authorization.
                    if (status?.PortalManaged == true && !status.UninstallPasswordRequired) { UninstallCleanup.CloseUserInterfaces(); return 0; }
                    var response = Rpc.Call(new Request("authorize-uninstall"));
                    // When the service refuses and reports a certificate-only setup, the user is
                    // asked for the administrator password. A successful unlock retries the
                    // authorization; a failed one makes the unlock reply the message shown.
                    if (!response.Ok && Rpc.Call(new Request("status")).Status?.CertificateOnly == true)
                    {
                        ApplicationConfiguration.Initialize();
                        using var form = new AdminPasswordForm();
                        if (form.ShowDialog() == DialogResult.OK)
                        {
                            var unlock = Rpc.Call(new Request("unlock-admin", Password: form.Password));
                            response = unlock.Ok ? Rpc.Call(new Request("authorize-uninstall")) : unlock;
                        }
                    }
                    if (response.Ok) { UninstallCleanup.CloseUserInterfaces(); return 0; }
                    MessageBox.Show(response.Message, "VPN administrator required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 1;
                }
            }

            ApplicationConfiguration.Initialize();
            using var identity = WindowsIdentity.GetCurrent();
            // The Local\ prefix scopes the mutex to the logon session and the SID scopes it to the
            // user. A second launch asks the running copy to show itself, unless it was started
            // with --tray.
            using var singleton = new Mutex(true, @"Local\BRIDENIA.VPN.UI." + identity.User!.Value, out var owner);
            if (!owner)
            {
                if (!args.Contains("--tray")) Native.ShowExistingUi();
                return 0;
            }
            Application.Run(new MainForm(startupBootstrap: false, startHidden: args.Contains("--tray")));
            return 0;
        }
        catch (Exception ex)
        {
            // Keep this list in step with the console-style switches above, so their errors go to
            // stderr instead of a dialog.
            if (args.Any(a => a is "--test-certificate-policy" or "--validate-legacy-cleanup" or "--complete-legacy-cleanup" or "--test-legacy-cleanup" or "--verify-package" or "--preview" or "--test-pipe" or "--make-icon" or "--test-import" or "--status"))
            { Console.Error.WriteLine(ex.ToString()); return 1; }
            if (!args.Contains("--service") && !args.Contains("--cleanup-uninstall")) MessageBox.Show(ex.Message, "BRIDENIA VPN", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

public static class Rpc
{
    /// <summary>
    /// Connects within 3 seconds, writes the encoded request plus a newline, and waits up to 15
    /// seconds for one reply line. Impersonation level lets the service act as the caller's
    /// identity. A timeout raises TimeoutException.
    /// </summary>
    public static Reply Call(Request request, string pipeName = Wire.PipeName)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Impersonation);
        pipe.Connect(3000);
        using var reader = new StreamReader(pipe, leaveOpen: true);
        pipe.Write(System.Text.Encoding.UTF8.GetBytes(Wire.Encode(request) + "\n"));
        // A null line means the server closed the pipe before replying.
        var reply = Wire.Decode<Reply>(reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15)).GetAwaiter().GetResult() ?? throw new IOException("Service closed the connection."));
        // A final byte is written after the reply is read; a write failure here is ignored because
        // the reply is already in hand.
        try { pipe.WriteByte(1); } catch (IOException) { }
        return reply;
    }
}
