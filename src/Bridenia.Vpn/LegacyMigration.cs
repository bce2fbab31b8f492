/*
 * Moves a previous installation's private data into the current data root, but only when the older
 * product sits under Program Files and the current root has no Private folder yet. Run first
 * checks that the old assembly belongs to the same package: its embedded settings must name the
 * same HTTPS portal, its signer thumbprint must match, and PowerShell must report its signature
 * valid. Data is copied into a randomly named staging folder, rewritten there, and then moved into
 * place as Private. If any step fails, the old guardian service is set to start automatically and
 * is restarted before the exception is rethrown.
 */
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using static System.IO.File;
using static System.IO.Path;
namespace Bridenia.Vpn; internal static class LegacyMigration
{
    public static void Run()
    {
        var root = Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BRIDENIA VPN");
        // GetFullPath and TrimEnd remove the trailing backslash of BaseDirectory, so a process
        // already running from that folder returns here.
        if (GetFullPath(AppContext.BaseDirectory).TrimEnd('\\').Equals(root, StringComparison.OrdinalIgnoreCase)) return;
        var oldDll = Combine(root, "BRIDENIA.Vpn.dll");
        var data = Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIDENIA", "VPN");
        // An existing Private folder in the new root means migration already happened, so the
        // method returns.
        if (!File.Exists(oldDll) || !Directory.Exists(data) || Directory.Exists(Combine(Wire.DataRoot, "Private"))) return;
        Native.RejectReparsePath(oldDll); Native.RejectReparsePath(data);
        var own = CurrentSettings();
        if (!OwnedPackage(oldDll, own)) return;
        // The result is discarded. Reading the enrollment here, and decoding the state just below,
        // makes files that cannot be unsealed or parsed throw before the old service is stopped.
        ReadNode(Combine(data, "Private", "enrollment.bin"));
        var state=Combine(data,"Private","state.bin"); Native.RejectReparsePath(state);
        Wire.Decode<PersistentState>(Encoding.UTF8.GetString(Native.Unseal(ReadAllBytes(state))));
        Native.ProtectDirectory(Wire.DataRoot, true);
        var backup = Combine(Wire.DataRoot, "Private.migrate-" + Guid.NewGuid().ToString("N"));
        try
        {
            LegacyCleanup.StopOldService(); Copy(Combine(data, "Private"), backup);
            var backupEnrollment = Combine(backup, "enrollment.bin");
            if (File.Exists(backupEnrollment))
            {
                var migrated = MigratedEnrollment(ReadNode(backupEnrollment));
                File.WriteAllBytes(backupEnrollment, Native.Seal(Encoding.UTF8.GetBytes(migrated.ToJsonString())));
                Native.ProtectFile(backupEnrollment);
            }
            var backupState = Combine(backup, "state.bin");
            if (File.Exists(backupState))
            {
                var migrated = MigratedState(ReadNode(backupState));
                File.WriteAllBytes(backupState, Native.Seal(Encoding.UTF8.GetBytes(migrated.ToJsonString())));
                Native.ProtectFile(backupState);
            }
            // Private appears only after both files are rewritten; a failure earlier leaves just
            // the staging folder.
            Directory.Move(backup, Combine(Wire.DataRoot, "Private"));
        }
        catch
        {
            Processes.Run(Combine(Environment.SystemDirectory,"sc.exe"),new[]{"config","BrideniaVpnGuardian","start=","auto"},TimeSpan.FromSeconds(10));
            Processes.Run(Combine(Environment.SystemDirectory,"sc.exe"),new[]{"start","BrideniaVpnGuardian"},TimeSpan.FromSeconds(15));
            throw;
        }
        var productFile=Combine(root,"product-code.txt");
        // The product code is copied only when it parses as a GUID, and only after the move, so
        // this step cannot affect the migrated data.
        if(File.Exists(productFile)){var id=File.ReadAllText(productFile).Trim();if(Guid.TryParse(id,out _)){var dest=Combine(Wire.DataRoot,"legacy-product-code.txt");File.WriteAllText(dest,id);Native.ProtectFile(dest);}}
    }
    /// <summary>
    /// Works on a deep clone. Guid.Parse throws on a malformed Id, and an all-zero Id is rejected.
    /// A missing or empty KeyAlias becomes "BRIDENIA-VPN-" followed by the Id's 32 hex digits
    /// without hyphens.
    /// </summary>
    internal static JsonNode MigratedEnrollment(JsonNode original) { var n=original.DeepClone(); var id=Guid.Parse(n["Id"]!.GetValue<string>()); if(id==Guid.Empty) throw new IOException("Invalid legacy device identity."); if(string.IsNullOrEmpty(n["KeyAlias"]?.GetValue<string>())) n["KeyAlias"]="BRIDENIA-VPN-"+id.ToString("N"); return n; }
    /// <summary>
    /// Sets Removing to false on a clone, whatever value it held before.
    /// </summary>
    internal static JsonNode MigratedState(JsonNode original) { var n=original.DeepClone(); n["Removing"]=false; return n; }
    internal static PackageSettings CurrentSettings()
    {
        var asm = Assembly.GetExecutingAssembly();
        // The current resource name is tried first, then the second name.
        using var s = asm.GetManifestResourceStream("Bridenia.Vpn.Payload.settings.json") ?? asm.GetManifestResourceStream("VpnAgent.Payload.settings.json") ?? throw new IOException("Missing settings.");
        using var r = new StreamReader(s); return Wire.Decode<PackageSettings>(r.ReadToEnd());
    }
    internal static JsonNode ReadNode(string path) { Native.RejectReparsePath(path); return JsonNode.Parse(Encoding.UTF8.GetString(Native.Unseal(ReadAllBytes(path)))) ?? throw new IOException("Invalid enrollment."); }
    internal static bool SamePortal(string first, string second) => Uri.TryCreate(first, UriKind.Absolute, out var a) && Uri.TryCreate(second, UriKind.Absolute, out var b) && a.Scheme == Uri.UriSchemeHttps && a == b;
    internal static bool OwnedPackage(string dll, PackageSettings own)
    {
        // Cryptographic, bad-image and invalid-data errors yield false; other exceptions, such as
        // file I/O errors, propagate to Run.
        try
        {
            Native.RejectReparsePath(dll);
            var text=ReadSettings(dll); if(text is null||!SamePortal(Wire.Decode<PackageSettings>(text).PortalUrl,own.PortalUrl)) return false;
            using var certificate=new X509Certificate2(X509Certificate.CreateFromSignedFile(dll));
            // Both conditions must hold: the thumbprint must match the package's own, and the
            // PowerShell check must exit with code 0.
            return certificate.Thumbprint.Equals(own.SigningThumbprint,StringComparison.OrdinalIgnoreCase) &&
             Processes.Run(Combine(Environment.SystemDirectory,"WindowsPowerShell","v1.0","powershell.exe"),new[]{"-NoProfile","-NonInteractive","-Command","if ((Get-AuthenticodeSignature -LiteralPath '"+QuoteLiteral(dll)+"').Status -ne 'Valid') { exit 1 }"},TimeSpan.FromSeconds(20))==0;
        }catch(Exception e) when(e is CryptographicException or BadImageFormatException or InvalidDataException) {return false;}
    }
    static string QuoteLiteral(string value)
    {
        var builder=new StringBuilder(value.Length);
        // PowerShell treats these apostrophe variants as quote characters inside single-quoted
        // strings, so each one is doubled; O'Neil becomes O''Neil.
        foreach(var ch in value){builder.Append(ch);if(ch is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B') builder.Append(ch);}
        return builder.ToString();
    }
    internal static string? ReadSettings(string path)
    {
        using var stream=File.OpenRead(path);using var peReader=new PEReader(stream);var reader=peReader.GetMetadataReader();
        // The assembly is read as a PE file without loading it. Only resources stored in this file
        // (nil Implementation) count. Each resource's offset is relative to the CLI resources
        // directory, where a 4-byte length precedes the bytes; lengths outside 1 byte to 1 MiB
        // throw.
        foreach(var handle in reader.ManifestResources){var resource=reader.GetManifestResource(handle);if(resource.Implementation.IsNil&&reader.GetString(resource.Name)=="Bridenia.Vpn.Payload.settings.json"){var header=peReader.PEHeaders.CorHeader??throw new IOException("Invalid legacy assembly.");var block=peReader.GetSectionData(header.ResourcesDirectory.RelativeVirtualAddress);var data=block.GetReader();data.Offset=checked((int)resource.Offset);var length=data.ReadInt32();if(length<=0||length>1_048_576)throw new IOException("Invalid legacy settings.");return Encoding.UTF8.GetString(data.ReadBytes(length));}}
        return null;
    }
    static void Copy(string source,string destination)
    {
        Native.RejectReparsePath(source);Native.ProtectDirectory(destination,false);
        // File.Copy does not overwrite, so an existing target file throws. Subdirectories are
        // handled by recursion after the files.
        foreach(var file in Directory.GetFiles(source)){Native.RejectReparsePath(file);File.Copy(file,Combine(destination,GetFileName(file)));}
        foreach(var directory in Directory.GetDirectories(source)) Copy(directory,Combine(destination,GetFileName(directory)));
    }
}
