/*
 * Gathers the native Windows calls the program uses for signalling the UI, badging its icon,
 * containing a child process, testing a certificate key, setting access control, protecting stored
 * bytes and checking domain membership. Most wrappers build native input, call the API, turn a
 * failure result into an exception carrying the Win32 or CNG error, and release temporary
 * descriptors, handles and buffers in finally blocks. The access-control helpers share one shape:
 * SYSTEM owns the object, the DACL is protected so parent entries are not inherited, and SYSTEM
 * gets full access. Callers own what is returned, such as the job handle, the icon and the pipe
 * stream.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Bridenia.Vpn;

static class Native
{
    /// <summary>
    /// RegisterWindowMessage returns the same id for the same name in every process, so a second
    /// launch and the running UI agree on this message.
    /// </summary>
    public static readonly uint ShowUiMessage = RegisterWindowMessage("BRIDENIA.VPN.ShowStatus.1");
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, uint message, IntPtr wparam, IntPtr lparam);
    /// <summary>
    /// Returns at once without waiting for any window to handle the message.
    /// </summary>
    public static void ShowExistingUi()
    {
        PostMessage(new IntPtr(0xffff), ShowUiMessage, IntPtr.Zero, IntPtr.Zero);
    }
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);
    /// <summary>
    /// Draws basis scaled to 32x32 and overlays a 13-pixel disk of the given color, with a 2-pixel
    /// white rim, at offset 18,18 near the bottom-right corner. The caller owns and disposes the
    /// returned icon.
    /// </summary>
    public static Icon StatusIcon(Icon basis, Color color)
    {
        using var image = new Bitmap(32, 32);
        using var graphics = Graphics.FromImage(image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.DrawIcon(basis, new Rectangle(0, 0, 32, 32));
        using var brush = new SolidBrush(color);
        using var rim = new Pen(Color.White, 2);
        graphics.FillEllipse(brush, 18, 18, 13, 13);
        graphics.DrawEllipse(rim, 18, 18, 13, 13);
        // Icon.FromHandle does not take ownership of the native icon from GetHicon. The icon is
        // therefore cloned into a managed copy before the handle is destroyed.
        var handle = image.GetHicon();
        try
        {
            return (Icon)Icon.FromHandle(handle).Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptAcquireCertificatePrivateKey(
        IntPtr certificate, uint flags, IntPtr reserved,
        out IntPtr key, out uint specification,
        [MarshalAs(UnmanagedType.Bool)] out bool free);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptSignHash(
        IntPtr key, ref PssPadding padding, byte[] hash, int hashLength,
        byte[] signature, int signatureLength, out int resultLength, uint flags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptSignHash(
        IntPtr key, IntPtr padding, byte[] hash, int hashLength,
        byte[] signature, int signatureLength, out int resultLength, uint flags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptFreeObject(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateJobObject(IntPtr attributes, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeFileHandle job, int infoClass, ref ExtendedLimits info, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);

    /// <summary>
    /// Creates an unnamed job, sets its extended limit structure and places the given process in
    /// it. The returned handle keeps the job open, and the caller owns it.
    /// </summary>
    public static SafeFileHandle KillJob(IntPtr process)
    {
        var job = CreateJobObject(IntPtr.Zero, null);
        if (job.IsInvalid)
        {
            throw new Win32Exception();
        }
        var limits = new ExtendedLimits { Basic = new JobLimits { Flags = 0x2000 } };
        if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf<ExtendedLimits>())
            || !AssignProcessToJobObject(job, process))
        {
            // The error code is read before Dispose, which makes its own native call and could
            // replace the last error.
            var error = Marshal.GetLastWin32Error();
            job.Dispose();
            throw new Win32Exception(error);
        }
        return job;
    }

    /// <summary>
    /// Checks that the certificate's private key is a CNG key that can sign a throwaway SHA-256
    /// digest without prompting. The method returns nothing, and success means both sign calls
    /// returned zero.
    /// </summary>
    public static void SigningProbe(X509Certificate2 certificate)
    {
        const uint Silent = 0x40, OnlyCng = 0x40000, Strong = 0x4;
        if (!CryptAcquireCertificatePrivateKey(
            certificate.Handle, Silent | OnlyCng | Strong, IntPtr.Zero,
            out var key, out var specification, out var free))
        {
            throw new CryptographicException(Marshal.GetLastWin32Error());
        }
        try
        {
            // The returned key spec must be uint.MaxValue; any other value is rejected as a key
            // outside CNG.
            if (specification != uint.MaxValue)
            {
                throw new CryptographicException("The certificate key is not available through Windows CNG.");
            }
            var hash = SHA256.HashData(RandomNumberGenerator.GetBytes(32));
            // Keys whose public-key OID is the PKCS #1 RSA OID sign with PSS padding, using SHA256
            // and a 32-byte salt; other keys pass no padding.
            var pss = certificate.PublicKey.Oid.Value == "1.2.840.113549.1.1.1";
            var padding = new PssPadding { Algorithm = "SHA256", SaltLength = 32 };
            const uint PssFlag = 0x8;
            // The first call passes a null buffer, so NCryptSignHash only reports the signature
            // size in required. The second call signs into a buffer of that size.
            var error = pss
                ? NCryptSignHash(key, ref padding, hash, hash.Length, null, 0, out var required, PssFlag | Silent)
                : NCryptSignHash(key, IntPtr.Zero, hash, hash.Length, null, 0, out required, Silent);
            if (error != 0)
            {
                throw new CryptographicException(error);
            }
            var signature = new byte[required];
            error = pss
                ? NCryptSignHash(key, ref padding, hash, hash.Length, signature, signature.Length, out _, PssFlag | Silent)
                : NCryptSignHash(key, IntPtr.Zero, hash, hash.Length, signature, signature.Length, out _, Silent);
            if (error != 0)
            {
                throw new CryptographicException(error);
            }
        }
        finally
        {
            // The key is freed only when CryptAcquireCertificatePrivateKey reports that the caller
            // must free it.
            if (free)
            {
                NCryptFreeObject(key);
            }
        }
    }
    /// <summary>
    /// The reparse check runs before CreateDirectory, so nothing is created through a link. OICI
    /// makes each entry inherit to child files and folders, and P blocks entries from the parent.
    /// publicRead adds an entry for Authenticated Users (AU).
    /// </summary>
    public static void ProtectDirectory(string path, bool publicRead, string? adminSid = null)
    {
        RejectReparsePath(path);
        Directory.CreateDirectory(path);
        var rules = "O:SYG:SYD:P(A;OICI;FA;;;SY)";
        if (!string.IsNullOrEmpty(adminSid))
        {
            rules += "(A;OICI;FA;;;" + new SecurityIdentifier(adminSid).Value + ")";
        }
        if (publicRead)
        {
            rules += "(A;OICI;0x1200a9;;;AU)";
        }
        Apply(path, rules);
    }
    /// <summary>
    /// Uses the same descriptor shape as ProtectDirectory but without inheritance flags or a public
    /// entry. Nothing here creates the file, so it must already exist.
    /// </summary>
    public static void ProtectFile(string path, string? adminSid = null)
    {
        RejectReparsePath(path);
        var rules = "O:SYG:SYD:P(A;;FA;;;SY)";
        if (!string.IsNullOrEmpty(adminSid))
        {
            rules += "(A;;FA;;;" + new SecurityIdentifier(adminSid).Value + ")";
        }
        Apply(path, rules);
    }

    public static void RejectReparsePath(string path)
    {
        // Walks from the full path up to the root, for example C:\A\B, then C:\A, then C:\. It
        // throws if any existing component is a reparse point. Components that do not exist yet
        // are skipped, so callers can check a path before creating it. The loop ends when
        // GetDirectoryName returns null at the root.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException("Refusing a reparse point in a protected application path.");
            }
        }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
        string value, uint revision, out IntPtr descriptor, out uint size);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetFileSecurity(string name, uint info, IntPtr descriptor);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Parses the SDDL into a descriptor allocated by the system and applies owner, group, DACL and
    /// DACL protection to path. The descriptor is freed with LocalFree even when SetFileSecurity
    /// fails.
    /// </summary>
    private static void Apply(string path, string sddl)
    {
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, 1, out var descriptor, out _))
        {
            throw new Win32Exception();
        }
        try
        {
            const uint ownerGroupDaclAndProtection = 0x80000000 | 0x00000007;
            if (!SetFileSecurity(path, ownerGroupDaclAndProtection, descriptor))
            {
                throw new Win32Exception();
            }
        }
        finally
        {
            LocalFree(descriptor);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafePipeHandle CreateNamedPipe(
        string name, uint openMode, uint pipeMode, uint maxInstances,
        uint outputSize, uint inputSize, uint timeout, ref SecurityAttributes attributes);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string machine, string database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceObjectSecurity(IntPtr service, uint info, IntPtr descriptor);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Builds the descriptor before opening any handle. If OpenSCManager fails, service stays zero,
    /// and the exception carries the error left by that failed call.
    /// </summary>
    public static void ProtectService(string? adminSid)
    {
        var rules = "O:SYG:SYD:P(A;;GA;;;SY)";
        if (!string.IsNullOrEmpty(adminSid))
        {
            rules += "(A;;GA;;;" + new SecurityIdentifier(adminSid).Value + ")";
        }
        // Authenticated Users get a named subset of rights here instead of GA.
        rules += "(A;;CCLCSWLOCRRC;;;AU)";
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(rules, 1, out var descriptor, out _))
        {
            throw new Win32Exception();
        }
        var manager = OpenSCManager(null, null, 0x0001);
        var service = manager == IntPtr.Zero ? IntPtr.Zero : OpenService(manager, Wire.ServiceName, 0x000c0000);
        try
        {
            if (service == IntPtr.Zero || !SetServiceObjectSecurity(service, 0x00000005, descriptor))
            {
                throw new Win32Exception();
            }
        }
        finally
        {
            if (service != IntPtr.Zero)
            {
                CloseServiceHandle(service);
            }
            if (manager != IntPtr.Zero)
            {
                CloseServiceHandle(manager);
            }
            LocalFree(descriptor);
        }
    }

    /// <summary>
    /// Creates one local-only server instance of the service pipe, with up to 8 instances, 64 KiB
    /// buffers each way, full access for SYSTEM and an entry for Authenticated Users. Passing first
    /// adds the first-instance flag, so creation fails if the pipe name already exists.
    /// </summary>
    public static NamedPipeServerStream Pipe(bool first)
    {
        const uint duplex = 0x00000003, firstInstance = 0x00080000;
        const uint rejectRemoteClients = 0x00000008;
        const uint maxMessageSize = 64 * 1024;
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
            "O:SYG:SYD:P(A;;GA;;;SY)(A;;0x0012019b;;;AU)", 1,
            out var descriptor, out _))
        {
            throw new Win32Exception();
        }
        try
        {
            var attributes = new SecurityAttributes
            {
                Length = Marshal.SizeOf<SecurityAttributes>(),
                Descriptor = descriptor
            };
            var pipe = CreateNamedPipe(
                @"\\.\pipe\" + Wire.PipeName,
                duplex | (uint)FileOptions.Asynchronous | (first ? firstInstance : 0),
                rejectRemoteClients, 8, maxMessageSize, maxMessageSize, 0, ref attributes);
            if (pipe.IsInvalid)
            {
                throw new Win32Exception();
            }
            // The stream wraps the handle with isConnected false, so a client must connect before
            // the stream can read or write.
            return new NamedPipeServerStream(PipeDirection.InOut, true, false, pipe);
        }
        finally
        {
            LocalFree(descriptor);
        }
    }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(
        ref Blob input, string description, IntPtr entropy, IntPtr reserved,
        IntPtr prompt, uint flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved,
        IntPtr prompt, uint flags, out Blob output);

    public static byte[] Seal(byte[] data)
    {
        return Crypt(data, true);
    }

    public static byte[] Unseal(byte[] data)
    {
        return Crypt(data, false);
    }

    /// <summary>
    /// Copies data into unmanaged memory, runs DPAPI protect or unprotect on it, and copies the
    /// result into a managed array. DPAPI allocates output, which is released with LocalFree; input
    /// came from AllocHGlobal and is released with FreeHGlobal.
    /// </summary>
    private static byte[] Crypt(byte[] data, bool protect)
    {
        var input = new Blob { Length = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
        try
        {
            Marshal.Copy(data, 0, input.Data, data.Length);
            // Seal and Unseal pass different flag values, and only protect stores a description
            // string with the blob.
            if (!(protect
                ? CryptProtectData(ref input, "BRIDENIA VPN state", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x5, out var output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1, out output)))
            {
                throw new Win32Exception();
            }
            try
            {
                var result = new byte[output.Length];
                Marshal.Copy(output.Data, result, 0, result.Length);
                return result;
            }
            finally
            {
                LocalFree(output.Data);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
        }
    }


    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out IntPtr name, out int status);
    [DllImport("netapi32.dll")] private static extern int NetApiBufferFree(IntPtr memory);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetComputerNameEx(int format, StringBuilder name, ref uint length);
    /// <summary>
    /// Compares case-insensitively, so corp.example matches CORP.EXAMPLE. An empty joined name
    /// never matches, so a machine that is not joined returns false.
    /// </summary>
    public static bool JoinedTo(string expectedDomain)
    {
        var joined = GetJoinedDomain();
        return joined != null && joined.Length > 0 &&
            string.Equals(joined, expectedDomain, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the machine's DNS domain only when NetGetJoinInformation succeeds and reports status
    /// 3. Every other case returns an empty string rather than null. The buffer from
    /// NetGetJoinInformation is freed whenever it is non-zero.
    /// </summary>
    public static string? GetJoinedDomain()
    {
        var result = NetGetJoinInformation(null, out var name, out var status);
        try
        {
            const int dnsDomain = 2;
            // length is the buffer capacity in characters, and GetComputerNameEx updates it.
            uint length = 512;
            var buffer = new StringBuilder((int)length);
            return result == 0 && status == 3 && GetComputerNameEx(dnsDomain, buffer, ref length) ? buffer.ToString() : "";
        }
        finally
        {
            if (name != IntPtr.Zero)
            {
                NetApiBufferFree(name);
            }
        }
    }

    /// <summary>
    /// SaltLength 32 equals the SHA-256 digest length used in SigningProbe, and Algorithm is
    /// marshaled as a wide-string pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct PssPadding { [MarshalAs(UnmanagedType.LPWStr)] public string Algorithm; public int SaltLength; }
    [StructLayout(LayoutKind.Sequential)] private struct Blob { public int Length; public IntPtr Data; }
    /// <summary>
    /// Length is set to the marshaled size of this struct. Inherit is left at 0, so the pipe handle
    /// is not inheritable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public int Length;
        public IntPtr Descriptor;
        public int Inherit;
    }

    /// <summary>
    /// Field order and the nuint widths must match the native layout, because the marshaled size of
    /// ExtendedLimits is passed to SetInformationJobObject.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JobLimits
    {
        public long PerProcessTime;
        public long PerJobTime;
        public uint Flags;
        public nuint MinimumWorkingSet;
        public nuint MaximumWorkingSet;
        public uint ActiveProcesses;
        public nuint Affinity;
        public uint Priority;
        public uint Scheduling;
    }

    /// <summary>
    /// This struct only completes the ExtendedLimits layout; KillJob leaves it zeroed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        public ulong ReadOperations;
        public ulong WriteOperations;
        public ulong OtherOperations;
        public ulong ReadBytes;
        public ulong WriteBytes;
        public ulong OtherBytes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ExtendedLimits
    {
        public JobLimits Basic;
        public IoCounters Io;
        public nuint ProcessMemory;
        public nuint JobMemory;
        public nuint PeakProcessMemory;
        public nuint PeakJobMemory;
    }
}
