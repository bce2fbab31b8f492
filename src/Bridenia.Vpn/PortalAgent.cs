/*
 * Keeps this PC's enrollment with the portal server: it loads a sealed identity (falling back to
 * its backup), a sealed cached policy, and exposes approval state and effective package settings
 * derived from that policy. Identity and policy are written to disk only through
 * ReplaceProtectedFile, and Save skips rewrites when nothing changed. Two machine-scope RSA keys
 * are used: the device key named by KeyName signs certificate requests and backs the restored
 * certificate, while the enrollment key is tied to the server by Bind and then signs every Proof.
 * Poll throttles and starts PollOnce on a thread-pool task, and the shared identity and policy are
 * read and changed under gate.
 */
using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http.Json;

namespace Bridenia.Vpn;

internal sealed partial class PortalAgent
{
    private readonly PackageSettings settings;
    private readonly Action<string> log;
    private readonly string enrollmentPath;
    private readonly string backupPath;
    private readonly string policyPath;
    private readonly Identity identity;
    /// <summary>
    /// Set true by Poll under gate, so a second poll is not started while one is marked as running.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Earliest UTC time at which Poll will start another round.
    /// </summary>
    private DateTime next;
    private Policy? policy;
    private bool proofFailed;
    private readonly PortalUpdater updater;
    private readonly Func<HttpClient> httpFactory;

    /// <summary>
    /// Throws InvalidDataException from LoadIdentity when the enrollment file and its backup are
    /// both unreadable, so a broken enrollment stops construction instead of silently creating a
    /// new device.
    /// </summary>
    public PortalAgent(PackageSettings settings, string privateRoot, Action<string> log, Func<HttpClient>? httpFactory = null)
    {
        updater = new PortalUpdater(settings, privateRoot, log);
        this.settings = settings; this.log = log;
        enrollmentPath = Path.Combine(privateRoot, "enrollment.bin");
        backupPath = enrollmentPath + ".bak";
        policyPath = Path.Combine(privateRoot, "portal-policy.bin");
        // Trimming and re-adding one slash makes the base address end in exactly one "/", so
        // relative paths such as "api/device/..." resolve under a portal URL that has a path
        // instead of replacing its last segment.
        this.httpFactory = httpFactory ?? (() => new HttpClient { BaseAddress = new Uri(settings.PortalUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(12) });
        (identity, bool recoveredFromBackup) = LoadIdentity();
        // A recovered identity or one without a token cannot vouch for the cached policy, so that
        // policy is deleted and only a policy fetched from the server will be used.
        if (recoveredFromBackup || identity.Token.Length == 0)
        {
            Native.RejectReparsePath(policyPath);
            File.Delete(policyPath);
            if (recoveredFromBackup) { Detail = "VPN enrollment recovered from its backup. Waiting for verified policy from the enrollment server."; log(Detail); }
        }
        else policy = LoadCachedPolicy();
        // A policy that carries an admin hash overrides the salt and hash stored in the identity;
        // an empty hash leaves the identity's own values in place.
        if (policy?.AdminHash.Length > 0) { identity.AdminSalt = policy.AdminSalt; identity.AdminHash = policy.AdminHash; }
        if (!identity.Bound)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // Bound becomes true if a certificate was saved, the policy is Approved or Revoked, or
            // the machine store holds a certificate whose simple name ends in "-" plus the Id as
            // 32 hex digits without hyphens.
            identity.Bound = identity.Certificate.Length > 0 || policy?.Status is "Approved" or "Revoked" || store.Certificates.Cast<X509Certificate2>().Any(c => c.GetNameInfo(X509NameType.SimpleName, false)
                .EndsWith("-" + identity.Id.ToString("N"), StringComparison.Ordinal));
        }
        // lastSavedIdentity is still null here, so this first Save always writes both files.
        Save();
    }
    private readonly object gate = new();
    public string Detail { get; private set; } = "Contacting enrollment server.";
    /// <summary>
    /// All three must hold: no failed device proof, status exactly "Approved", and, for a
    /// domain-only policy, membership of its allowed domain.
    /// </summary>
    public bool Approved { get { lock (gate) return !proofFailed && policy?.Status == "Approved" && (!policy.DomainOnly || Native.JoinedTo(policy.AllowedDomain)); } }
    public bool Bound { get { lock (gate) return identity.Bound; } }
    public bool UninstallPasswordRequired { get { lock (gate) return RemovalPolicy.RequiresPassword(identity.Bound, policy?.Status); } }
    public int Revision { get { lock (gate) return policy?.Revision ?? 0; } }
    /// <summary>
    /// Without a policy the packaged settings are returned unchanged; with one, its values replace
    /// the connection fields, and an empty admin salt or hash falls back to the identity's.
    /// </summary>
    public PackageSettings Effective { get { lock (gate) return policy is { } p ? settings with
    {
        ProductName = p.ProductName,
        Endpoint = p.Endpoint,
        Port = p.Port,
        ServerName = p.ServerName,
        AdminPasswordSalt = p.AdminSalt.Length>0 ? p.AdminSalt : identity.AdminSalt,
        AdminPasswordHash = p.AdminHash.Length>0 ? p.AdminHash : identity.AdminHash,
        DomainOnly = p.DomainOnly,
        AllowedDomain = p.AllowedDomain
    } : settings; } }
    private sealed class Identity
    {
        public Guid Id { get; set; }
        public string KeyAlias { get; set; } = "";
        public string EnrollmentKeyAlias { get; set; } = "";
        public string AdminSalt { get; set; } = "";
        public string AdminHash { get; set; } = "";
        public string Token { get; set; } = "";
        public string Code { get; set; } = "";
        public string Certificate { get; set; } = "";
        public bool EnrollmentBound { get; set; }
        public bool Bound { get; set; }
    }

    private sealed record Registered(string Token, string Code, bool ProofBound = false);
    private sealed record ChallengeReply(DeviceChallenge Challenge, bool Bound);
    private sealed class DeviceProofException(string message) : IOException(message);
    private sealed class RecordRemovedException : IOException;
    internal sealed record Policy(string Status, string Certificate, string ProductName, string Endpoint, int Port, string ServerName, int Revision, string AdminSalt, string AdminHash, bool DomainOnly = false, string AllowedDomain = "");
    private sealed record Admission(bool DomainOnly, string AllowedDomain);
    /// <summary>
    /// A missing primary leaves primary null, and an unreadable one is remembered before the backup
    /// is tried. Backup missing with primary missing yields a fresh identity with a new Guid;
    /// backup missing with primary unreadable counts as a protected-file error, because
    /// FileNotFoundException is an IOException, and rethrows with the primary error inside.
    /// </summary>
    private (Identity Identity, bool RecoveredFromBackup) LoadIdentity()
    {
        Exception? primary = null;
        try { return (ReadIdentity(enrollmentPath), false); }
        catch (FileNotFoundException) { }
        catch (Exception ex) when (ProtectedFileError(ex)) { primary = ex; }
        try { return (ReadIdentity(backupPath), true); }
        catch (FileNotFoundException) when (primary is null) { return (new Identity { Id = Guid.NewGuid() }, false); }
        catch (Exception ex) when (ProtectedFileError(ex))
        { throw new InvalidDataException("The saved VPN enrollment could not be read. Restore a readable copy from this PC or request administrator reapproval.", primary ?? ex); }
    }
    private static Identity ReadIdentity(string path)
    {
        Native.RejectReparsePath(path);
        var identity = Wire.Decode<Identity>(Encoding.UTF8.GetString(Native.Unseal(File.ReadAllBytes(path))));
        // Null checks reject data whose fields decoded as null, and an empty Guid is rejected
        // because the Id names keys, certificates and server routes.
        if (identity.Id == Guid.Empty || identity.Token is null || identity.Code is null || identity.Certificate is null || identity.KeyAlias is null || identity.EnrollmentKeyAlias is null || identity.AdminSalt is null || identity.AdminHash is null) throw new InvalidDataException("Incomplete VPN enrollment.");
        return identity;
    }
    /// <summary>
    /// FileNotFoundException also matches as an IOException, so callers that treat a missing file
    /// differently must catch it before this filter.
    /// </summary>
    private static bool ProtectedFileError(Exception ex) => ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException;
    private Policy? LoadCachedPolicy()
    {
        try
        {
            Native.RejectReparsePath(policyPath);
            return Validated(Wire.Decode<Policy>(Encoding.UTF8.GetString(Native.Unseal(File.ReadAllBytes(policyPath)))));
        }
        catch (FileNotFoundException) { return null; }
        catch (Exception ex) when (ProtectedFileError(ex)) { Detail = "Cached VPN policy is unreadable. Waiting for verified policy from the enrollment server."; log(Detail); return null; }
    }
    /// <summary>
    /// The bytes go to a ".new" file that is flushed to disk and protected before being moved over
    /// the destination, so a failure during the write leaves the previous destination file in
    /// place.
    /// </summary>
    private static void ReplaceProtectedFile(string destination, byte[] encrypted)
    {
        string staged = destination + ".new";
        Native.RejectReparsePath(destination); Native.RejectReparsePath(staged);
        using (var stream = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(encrypted); stream.Flush(flushToDisk: true); }
        Native.ProtectFile(staged);
        File.Move(staged, destination, overwrite: true);
    }
    /// <summary>
    /// Holds the last encoding written to both files; it is set only after the backup succeeds, so
    /// a failed backup makes the next Save write both files again.
    /// </summary>
    private string lastSavedIdentity;
    private void Save()
    {
        string encoded = Wire.Encode(identity);
        // Skips only when the encoding is unchanged and both files still exist; a deleted file is
        // recreated even without changes.
        if (encoded == lastSavedIdentity && File.Exists(enrollmentPath) && File.Exists(backupPath)) return;
        byte[] encrypted = Native.Seal(Encoding.UTF8.GetBytes(encoded));
        ReplaceProtectedFile(enrollmentPath, encrypted);
        try { ReplaceProtectedFile(backupPath, encrypted); lastSavedIdentity = encoded; }
        catch (Exception ex) when (ProtectedFileError(ex)) { log("The VPN enrollment was saved. Its backup could not be refreshed."); }
    }

    /// <summary>
    /// Cleanup repeats this naming rule for the device key, so the two must stay in step.
    /// </summary>
    private string KeyName => identity.KeyAlias.Length > 0 ? identity.KeyAlias : "BRIDENIA-VPN-" + identity.Id.ToString("N");
    /// <summary>
    /// Creates a 3072-bit, non-exportable, machine-scope RSA signing key when it is absent and
    /// create is true; otherwise a missing key throws DeviceProofException.
    /// </summary>
    private static RSACng OpenMachineKey(string name, bool create)
    {
        var provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
        if (!CngKey.Exists(name, provider, CngKeyOpenOptions.MachineKey))
        {
            if (!create) throw new DeviceProofException("The machine-held enrollment key is missing. Ask the administrator to revoke and delete this device record, then approve its new enrollment. A token cannot replace this key.");
            var parameters = new CngKeyCreationParameters
            {
                Provider = provider,
                KeyCreationOptions = CngKeyCreationOptions.MachineKey,
                KeyUsage = CngKeyUsages.Signing,
                ExportPolicy = CngExportPolicies.None
            };
            parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072), CngPropertyOptions.None));
            using CngKey _ = CngKey.Create(CngAlgorithm.Rsa, name, parameters);
        }
        return new RSACng(CngKey.Open(name, provider, CngKeyOpenOptions.MachineKey));
    }
    /// <summary>
    /// Throws when no alias is stored and create is false; otherwise the alias is chosen once and
    /// saved immediately.
    /// </summary>
    private RSACng EnrollmentKey(bool create)
    {
        if (identity.EnrollmentKeyAlias.Length == 0)
        {
            if (!create) throw new DeviceProofException("The machine-held enrollment key is missing. Administrator reapproval is required.");
            string host = new Uri(settings.PortalUrl).GetLeftPart(UriPartial.Authority).ToLowerInvariant();
            // The alias joins the first 24 hex characters of the SHA-256 of the lowercase scheme,
            // host and any non-default port, then the Id without hyphens.
            identity.EnrollmentKeyAlias = "VPNEnrollment-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(host))).Substring(0, 24) + "-" + identity.Id.ToString("N");
            Save();
        }
        // Once EnrollmentBound is set, a missing enrollment key throws instead of being
        // regenerated, because the server already holds the old public key.
        return OpenMachineKey(identity.EnrollmentKeyAlias, create && !identity.EnrollmentBound);
    }
    /// <summary>
    /// Unlike OpenMachineKey with create false, this always creates the device key when it is
    /// missing.
    /// </summary>
    private RSACng Key()
    {
        var provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
        if (!CngKey.Exists(KeyName, provider, CngKeyOpenOptions.MachineKey))
        {
            var parameters = new CngKeyCreationParameters
            {
                Provider = provider,
                KeyCreationOptions = CngKeyCreationOptions.MachineKey,
                KeyUsage = CngKeyUsages.Signing,
                ExportPolicy = CngExportPolicies.None
            };
            parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072), CngPropertyOptions.None));
            using CngKey _ = CngKey.Create(CngAlgorithm.Rsa, KeyName, parameters);
        }
        return new RSACng(CngKey.Open(KeyName, provider, CngKeyOpenOptions.MachineKey));
    }

    /// <summary>
    /// Builds a PEM certificate request with CN set to the machine name, signed with SHA-256 and
    /// PKCS#1 v1.5 padding by the device key.
    /// </summary>
    private string SigningRequest()
    {
        using var key = Key();
        var request = new CertificateRequest("CN=" + Environment.MachineName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSigningRequestPem();
    }

    /// <summary>
    /// "register" posts to registration-challenge and any other action to challenge, both under the
    /// Id in hyphenated form; an empty body throws IOException.
    /// </summary>
    private async Task<ChallengeReply> Challenge(HttpClient http, string action)
    {
        using var response = await http.PostAsJsonAsync("api/device/" + identity.Id + (action == "register" ? "/registration-challenge" : "/challenge"), new { action });
        Refused(response, "Device authentication was rejected. Ask the administrator to check its enrollment or delete its revoked record for a new approval.");
        return await response.Content.ReadFromJsonAsync<ChallengeReply>() ?? throw new IOException("Invalid device challenge.");
    }
    /// <summary>
    /// Does nothing once EnrollmentBound is set. If the server reports a bound key, the existing
    /// enrollment key signs both proofs; otherwise the enrollment key may be created, and the first
    /// proof must come from the existing device key, so a binding is vouched for by a key the
    /// server already knows.
    /// </summary>
    private async Task Bind(HttpClient http)
    {
        if (identity.EnrollmentBound) return;
        var initial = await Challenge(http, "bind");
        // create is the inverse of initial.Bound: a server that already knows a key must be
        // answered by that key, not a new one.
        using var enrollment = EnrollmentKey(!initial.Bound);
        string publicKey = DeviceProofProtocol.PublicKey(enrollment);
        // The signed data names the "bind" action, the enrollment public key and the hardware ids;
        // the remaining fields are empty.
        var data = new DeviceProofData(identity.Id, "bind", "", publicKey, HardwareFingerprint.Ids, "", "", "", "", false, "");
        string signature;
        if (initial.Bound) signature = DeviceProofProtocol.Sign(enrollment, initial.Challenge, data);
        else
        {
            if (!CngKey.Exists(KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
                throw new DeviceProofException("The previous VPN key is missing, so this legacy enrollment cannot safely bind a new recovery key. Administrator reapproval is required.");
            using var device = OpenMachineKey(KeyName, false);
            signature = DeviceProofProtocol.Sign(device, initial.Challenge, data);
        }
        using var response = await http.PostAsJsonAsync("api/device/" + identity.Id + "/bind",
            new { publicKey, fingerprint = HardwareFingerprint.Ids, proof = new DeviceSignature(initial.Challenge.Id, signature, DeviceProofProtocol.Sign(enrollment, initial.Challenge, data)) });
        // Gone maps to RecordRemovedException and Forbidden to DeviceProofException; any other
        // failure status throws HttpRequestException.
        if (response.StatusCode == System.Net.HttpStatusCode.Gone) throw new RecordRemovedException();
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) throw new DeviceProofException("Device key binding was rejected. Keep the original device key and hardware; otherwise ask the administrator to revoke and delete its record for reapproval.");
        response.EnsureSuccessStatusCode();
        // The flag and file change together under gate so readers never see a bound flag that was
        // not saved.
        lock (gate) { identity.EnrollmentBound = true; Save(); }
        log("Machine-held enrollment key bound to this approved or pending device. Certificate recovery now requires signed device proof.");
    }
    /// <summary>
    /// Each proof fetches a fresh challenge for its action and signs it with the existing
    /// enrollment key; the third signature field stays empty.
    /// </summary>
    private async Task<DeviceSignature> Proof(HttpClient http, DeviceProofData data)
    {
        var challenge = await Challenge(http, data.Action);
        using var key = EnrollmentKey(false);
        return new DeviceSignature(
            challenge.Challenge.Id,
            DeviceProofProtocol.Sign(key, challenge.Challenge, data),
            "");
    }

    /// <summary>
    /// Returns at once; a poll starts only when none is running and the wait has passed, and the
    /// next is pushed 45 to 59 seconds ahead, since Random.Next(15) gives 0 to 14.
    /// </summary>
    public void Poll(ConnectionView connection)
    {
        lock (gate) { if (busy || next > DateTime.UtcNow) return; busy = true; next = DateTime.UtcNow.AddSeconds(45 + Random.Shared.Next(15)); }
        _ = Task.Run(() => PollOnce(connection));
    }

    /// <summary>
    /// Must only be called when policy is set.
    /// </summary>
    private void PersistPolicy() => ReplaceProtectedFile(policyPath, Native.Seal(Encoding.UTF8.GetBytes(Wire.Encode(policy!))));

    /// <summary>
    /// Reads only the primary enrollment file and does nothing when it is absent; decode or unseal
    /// errors propagate. Matching machine certificates are removed, then the device key and any
    /// enrollment key are deleted if present.
    /// </summary>
    internal static void Cleanup(string privateRoot)
    {
        string path = Path.Combine(privateRoot, "enrollment.bin");
        if (!File.Exists(path)) return;
        var identity = Wire.Decode<Identity>(Encoding.UTF8.GetString(Native.Unseal(File.ReadAllBytes(path))));
        using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadWrite);
            foreach (var cert in store.Certificates.Cast<X509Certificate2>().Where(c => c.GetNameInfo(X509NameType.SimpleName, false).EndsWith(
                "-" + identity.Id.ToString("N"), StringComparison.Ordinal)))
            { store.Remove(cert); cert.Dispose(); }
        }
        string alias = identity.KeyAlias.Length > 0 ? identity.KeyAlias : "BRIDENIA-VPN-" + identity.Id.ToString("N");
        if (CngKey.Exists(alias, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
            using (var key = CngKey.Open(alias, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey)) key.Delete();
        if (identity.EnrollmentKeyAlias.Length > 0 && CngKey.Exists(identity.EnrollmentKeyAlias, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
            using (var key = CngKey.Open(identity.EnrollmentKeyAlias, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey)) key.Delete();
    }

    /// <summary>
    /// Restores only an unexpired certificate for an Approved policy, compared against local time
    /// because NotAfter is local.
    /// </summary>
    public void RestoreCertificate()
    {
        lock (gate)
        {
            if (policy?.Status != "Approved" || identity.Certificate.Length == 0) return;
            using var cert = X509Certificate2.CreateFromPem(identity.Certificate);
            if (cert.NotAfter <= DateTime.Now) return;
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // Key creates a new device key if none exists; its public key then differs from the
            // certificate's, so the comparison below returns without adding anything.
            using var key = Key();
            using var publicKey = cert.GetRSAPublicKey();
            if (publicKey is null ||
                !publicKey.ExportSubjectPublicKeyInfo().SequenceEqual(key.ExportSubjectPublicKeyInfo()))
                return;
            // A store entry with this thumbprint that already has a private key means nothing
            // needs restoring.
            if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Any(c => c.HasPrivateKey)) return;
            using var keyed = cert.CopyWithPrivateKey(key);
            store.Add(keyed);
            log("Restored approved device certificate using its local key.");
        }
    }
}
