/*
 * Starts the tray instance in each active user session that lacks one. Ensure enumerates the
 * terminal sessions and skips session 0 and any session not in the active state. It also skips any
 * session that already has a process named BRIDENIA.Vpn. Otherwise it launches the given
 * executable with --tray under that session user's token and environment block. Any failed Win32
 * call throws Win32Exception and ends the loop for the remaining sessions. The session list, token
 * and environment block are released by finally or using blocks.
 */
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Bridenia.Vpn;

internal static class TrayKeeper
{
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(nint server, int reserved, int version, out nint sessions, out int count);
    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out SafeAccessTokenHandle token);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment, SafeAccessTokenHandle token, bool inherit);
    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(nint environment);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(SafeAccessTokenHandle token, string application, System.Text.StringBuilder command, nint processAttributes, nint threadAttributes, bool inheritHandles, uint flags, nint environment, string? directory, ref Startup startup, out ProcessInfo process);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    internal static void Ensure(string executable)
    {
        if (!WTSEnumerateSessions(nint.Zero, 0, 1, out var sessions, out var count)) throw new System.ComponentModel.Win32Exception();
        try
        {
            for (var index = 0; index < count; index++)
            {
                var session = Marshal.PtrToStructure<Session>(sessions + index * Marshal.SizeOf<Session>());
                // State 0 is WTSActive; session 0 is the non-interactive services session.
                if (session.Id == 0 || session.State != 0) continue;
                var hasTray = false;
                foreach (var process in Process.GetProcessesByName("BRIDENIA.Vpn"))
                    using (process)
                    {
                        // Reading SessionId of a process that has already exited throws
                        // InvalidOperationException, so such entries are skipped.
                        try { if (process.SessionId == session.Id) hasTray = true; } catch (InvalidOperationException) { }
                    }
                if (hasTray) continue;
                if (!WTSQueryUserToken(session.Id, out var token)) throw new System.ComponentModel.Win32Exception();
                using (token)
                {
                    if (!CreateEnvironmentBlock(out var environment, token, false)) throw new System.ComponentModel.Win32Exception();
                    try
                    {
                        // Flags 1 is STARTF_USESHOWWINDOW and Show 0 is SW_HIDE, so the tray
                        // starts without a visible window on the user's default desktop.
                        var startup = new Startup { Size = Marshal.SizeOf<Startup>(), Desktop = @"winsta0\default", Flags = 1, Show = 0 };
                        // 0x400 is CREATE_UNICODE_ENVIRONMENT, which the block from
                        // CreateEnvironmentBlock requires. The command line repeats the quoted
                        // executable as its first argument, and a StringBuilder is passed because
                        // CreateProcessW may write into that buffer.
                        if (!CreateProcessAsUser(token, executable, new System.Text.StringBuilder("\"" + executable + "\" --tray"), nint.Zero, nint.Zero, false, 0x00000400, environment, Path.GetDirectoryName(executable), ref startup, out var info))
                            throw new System.ComponentModel.Win32Exception();
                        // Both handles are closed at once; the new process keeps running on its
                        // own.
                        CloseHandle(info.Thread);
                        CloseHandle(info.Process);
                    }
                    finally { DestroyEnvironmentBlock(environment); }
                }
            }
        }
        finally { WTSFreeMemory(sessions); }
    }

    /// <summary>
    /// Mirrors WTS_SESSION_INFO: session id, pointer to the window station name, and connect state.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Session { public uint Id; public nint Station; public int State; }
    /// <summary>
    /// Mirrors STARTUPINFOW field by field; Size must be set to its marshalled size before the
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Startup
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public uint X, Y, Width, Height, XChars, YChars, Fill, Flags;
        public ushort Show, ReservedSize;
        public nint ReservedData, Input, Output, Error;
    }
    private struct ProcessInfo { public nint Process, Thread; public uint ProcessId, ThreadId; }
}
