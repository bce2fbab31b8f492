// Stand-in for the BRIDENIA portal, for trying the client's enrollment on one machine. It is NOT the real portal:
// no accounts, no audit, no HTTPS, no authorisation on its own commands (they are local processes), and it
// serves http on 127.0.0.1 only. Enrollment (register, bind) and policy work over http; the client's automatic
// updater (ClientRepair.ps1) and legacy cleanup require an https PortalUrl, so updates do not work against it.
//
//   cd stubs/portal && dotnet run -- [serve] [--urls http://127.0.0.1:5080] [--data DIR]   (data then in stubs/portal/portal-data)
//   dotnet run -- [--data DIR] approve|revoke|deny|delete ID-or-CODE | list | ca | admin-password PASSWORD
//   dotnet run -- publish-client MSI VERSION
// State: DIR/portal.json, re-read under a lock on every request, so the commands (separate processes) and hand edits
// of its policy settings (productName, endpoint, port, serverName, domainOnly, allowedDomain) take effect on the
// running server at once; DIR/ca.pfx is the test CA, made at first use. DIR: --data, else $BRIDENIA_PORTAL_DATA, else
// ./portal-data. For the client's settings.json: PortalUrl http://127.0.0.1:5080 and the `ca` output as PublicRootsPem
// and RootSha256Pins.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Bridenia.Vpn;

var rest = args.ToList();
string dir = Environment.GetEnvironmentVariable("BRIDENIA_PORTAL_DATA") is { Length: > 0 } env ? env : "portal-data";
int at = rest.IndexOf("--data");
if (at >= 0) { if (at + 1 == rest.Count) return Usage(); dir = rest[at + 1]; rest.RemoveRange(at, 2); }
var store = new Store(Path.GetFullPath(dir));
string command = rest.Count > 0 && !rest[0].StartsWith('-') ? rest[0] : "serve";
if (rest.Count > 0 && rest[0] == command) rest.RemoveAt(0);
string? arg = rest.ElementAtOrDefault(0), arg2 = rest.ElementAtOrDefault(1);
try
{
    return command switch
    {
        "serve" => Server.Run(store, [.. rest]),
        "approve" or "revoke" or "deny" or "delete" when arg is not null => Commands.Status(store, command, arg),
        "list" => Commands.List(store),
        "ca" => Commands.Ca(store),
        "admin-password" when arg is { Length: > 0 } => Commands.SetAdminPassword(store, arg),
        "publish-client" when arg is not null && arg2 is not null => Commands.Publish(store, arg, arg2),
        _ => Usage()
    };
}
catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException or CryptographicException or ArgumentException)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

static int Usage()
{
    Console.Error.WriteLine("BRIDENIA portal stand-in (not the real portal). Use: [--data DIR] serve [--urls http://127.0.0.1:PORT] | list\n"
        + "  | approve|revoke|deny|delete ID-or-CODE | ca | admin-password PASSWORD | publish-client MSI VERSION");
    return 2;
}

static class Server
{
    public static int Run(Store store, string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        string urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
        if (urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(u => !Uri.TryCreate(u, UriKind.Absolute, out var uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1"))
        { Console.Error.WriteLine("The stand-in serves http on 127.0.0.1 only, e.g. --urls http://127.0.0.1:5080"); return 2; }
        builder.WebHost.UseUrls(urls);
        var app = builder.Build();

        app.MapGet("api/admission", () => store.Use(s => new { s.DomainOnly, s.AllowedDomain }));
        app.MapPost("api/device/{id:guid}/registration-challenge", (Guid id, ActionBody body) => store.Use(s =>
            s.Deleted.Contains(id) ? Gone()
            : body.Action != "register" ? Results.Problem("Action must be register.", statusCode: 400)
            : Results.Ok(new { challenge = Challenges.Issue(id, "register"), bound = false })));
        app.MapPost("api/device/{id:guid}/challenge", (Guid id, ActionBody body) => store.Use(s =>
            !s.Devices.TryGetValue(id, out var r) ? Gone()
            : body.Action is not ("bind" or "policy") ? Results.Problem("Action must be bind or policy.", statusCode: 400)
            : Results.Ok(new { challenge = Challenges.Issue(id, body.Action), bound = r.EnrollmentKey.Length > 0 })));

        app.MapPost("api/device/{id:guid}/register", (Guid id, ProofBody body) => store.Use(s =>
        {
            if (s.Deleted.Contains(id)) return Gone();
            var c = Challenges.Take(body.Proof?.Challenge, id, "register");
            var d = body.Data;
            if (c is null || d is null || d.Device != id || d.Action != "register") return Refused("Unknown, used or expired registration challenge.");
            if (s.Devices.ContainsKey(id)) return Results.Problem("This device id is already registered. Delete it for a new enrollment.", statusCode: 409);
            if (!Signed(CsrKey(d.Csr), c, d, body.Proof!.Device) || !Signed(d.PublicKey, c, d, body.Proof.Enrollment)) return Refused("Device proof failed.");
            if (s.DomainOnly && (!d.DomainJoined || !string.Equals(d.Domain, s.AllowedDomain, StringComparison.OrdinalIgnoreCase)))
                return Refused("This portal admits only PCs joined to " + s.AllowedDomain + ".");
            var r = s.Devices[id] = new DeviceRecord
            {
                Token = Hex(32), Code = Hex(4), Csr = d.Csr, EnrollmentKey = d.PublicKey, Hardware = d.Hardware ?? [], Domain = d.Domain ?? "",
                DomainJoined = d.DomainJoined, Registered = DateTimeOffset.UtcNow, LastSeen = DateTimeOffset.UtcNow
            };
            Console.WriteLine($"Registered {id} ({CsrName(d.Csr)}), approval code {r.Code}: run `approve {r.Code}`.");
            return Results.Ok(new { token = r.Token, code = r.Code, proofBound = true });
        }));

        app.MapPost("api/device/{id:guid}/bind", (Guid id, BindBody body) => store.Use(s =>
        {
            if (!s.Devices.TryGetValue(id, out var r)) return Gone();
            var c = Challenges.Take(body.Proof?.Challenge, id, "bind");
            if (c is null || body.PublicKey is null) return Refused("Unknown, used or expired bind challenge.");
            var data = new DeviceProofData(id, "bind", "", body.PublicKey, body.Fingerprint!, "", "", "", "", false, "");
            bool ok = r.EnrollmentKey.Length > 0
                ? body.PublicKey == r.EnrollmentKey && Signed(r.EnrollmentKey, c, data, body.Proof!.Device) && Signed(r.EnrollmentKey, c, data, body.Proof.Enrollment)
                : Signed(CsrKey(r.Csr), c, data, body.Proof!.Device) && Signed(body.PublicKey, c, data, body.Proof.Enrollment);
            if (!ok) return Refused("Device key binding failed.");
            r.EnrollmentKey = body.PublicKey;
            return Results.Ok(new { });
        }));

        app.MapPost("api/device/{id:guid}/policy", (Guid id, ProofBody body) => store.Use(s =>
        {
            if (!s.Devices.TryGetValue(id, out var r)) return Gone();
            var c = Challenges.Take(body.Proof?.Challenge, id, "policy");
            var d = body.Data;
            if (c is null || d is null || d.Device != id || d.Action != "policy") return Refused("Unknown, used or expired policy challenge.");
            if (d.Token != r.Token) return Results.Problem("Unknown device token.", statusCode: 401);
            if (!Signed(r.EnrollmentKey, c, d, body.Proof!.Device)) return Refused("Device proof failed.");
            (r.LastSeen, r.State, r.Detail, r.Address) = (DateTimeOffset.UtcNow, d.State ?? "", d.Detail ?? "", d.Address ?? "");
            (r.Domain, r.DomainJoined) = (d.Domain ?? "", d.DomainJoined);
            if (s.Invalid() is { } why) return Results.Problem("Fix portal.json: " + why, statusCode: 500);
            return Results.Ok(new PolicyReply(r.Status, r.Status == "Approved" ? r.Certificate : "", s.ProductName, s.Endpoint, s.Port, s.ServerName,
                s.PolicyRevision + r.Revision, s.AdminSalt, s.AdminHash, s.DomainOnly, s.AllowedDomain));
        }));

        app.MapGet("api/client/latest", () => store.Use(s => s.Client is { } p
            ? Results.Ok(new { version = p.Version, sha256 = p.Sha256, url = "api/client/package" }) : Results.NotFound()));
        app.MapGet("api/client/package", () => store.Use(s => s.Client is not null && File.Exists(store.PathOf("client.msi"))
            ? Results.Bytes(File.ReadAllBytes(store.PathOf("client.msi")), "application/octet-stream", "BRIDENIA-VPN.msi") : Results.NotFound()));

        store.Use(_ => { using var ca = store.Ca(); return 0; });
        Console.WriteLine($"BRIDENIA portal stand-in (not the real portal): data {store.Dir}, serving {urls}.");
        app.Run();
        return 0;
    }

    static IResult Gone() => Results.Problem("This device record is unknown or was deleted. Enroll again under a new id.", statusCode: 410);
    static IResult Refused(string why) => Results.Problem(why, statusCode: 403);
    static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
    static bool Signed(string? key, DeviceChallenge c, DeviceProofData d, string? signature)
        => key is { Length: > 0 } && signature is not null && DeviceProofProtocol.Verify(key, c, d, signature);
    public static CertificateRequest Csr(string csr) => CertificateRequest.LoadSigningRequestPem(csr, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default);
    /// <summary>The device key: the CSR's RSA public key as base64 SubjectPublicKeyInfo (null for a bad CSR).</summary>
    static string? CsrKey(string? csr)
    {
        try { using var rsa = Csr(csr!).PublicKey.GetRSAPublicKey(); return rsa is null ? null : Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()); }
        catch (Exception e) when (e is ArgumentException or CryptographicException) { return null; }
    }
    public static string CsrName(string csr) => Csr(csr).SubjectName.EnumerateRelativeDistinguishedNames().FirstOrDefault(n => n.GetSingleElementType().Value == "2.5.4.3")?.GetSingleElementValue() ?? "device";
}

static class Challenges
{
    static readonly Dictionary<string, DeviceChallenge> open = [];
    public static DeviceChallenge Issue(Guid device, string action)
    {
        var c = new DeviceChallenge(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), device, action,
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 120));
        lock (open) { foreach (var old in open.Where(p => p.Value.Expires < DateTimeOffset.UtcNow).ToList()) open.Remove(old.Key); open[c.Id] = c; }
        return c;
    }
    /// <summary>The challenge, once, if it is unexpired and was issued for this device and action.</summary>
    public static DeviceChallenge? Take(string? id, Guid device, string action)
    {
        lock (open) return id is not null && open.Remove(id, out var c) && c.Device == device && c.Action == action && c.Expires > DateTimeOffset.UtcNow ? c : null;
    }
}

static class Commands
{
    public static int Status(Store store, string command, string key) => store.Use(s =>
    {
        Guid id = Guid.TryParse(key, out var g) ? g : s.Devices.FirstOrDefault(p => p.Value.Code.Equals(key, StringComparison.OrdinalIgnoreCase)).Key;
        if (!s.Devices.TryGetValue(id, out var r))
        {
            Console.WriteLine(s.Deleted.Contains(id) ? $"{id} was deleted already." : $"No device {key}. Run `list` for the ids and approval codes.");
            return 1;
        }
        string before = r.Status;
        switch (command)
        {
            case "delete":
                s.Devices.Remove(id); s.Deleted.Add(id);
                Console.WriteLine($"Deleted {id} ({before}). Its id now answers 410 Gone, so the client starts a fresh enrollment under a new id.");
                return 0;
            case "approve" when before != "Approved": r.Certificate = Issue(store, r.Csr, id); r.Status = "Approved"; break;
            case "revoke": r.Status = "Revoked"; r.Certificate = ""; break;
            case "deny": r.Status = "Denied"; r.Certificate = ""; break;
        }
        if (r.Status == before) { Console.WriteLine($"{id} is already {before}."); return 0; }
        r.Revision++;
        Console.WriteLine($"{id}: {before} -> {r.Status}." + (r.Certificate.Length > 0 ? " Issued " + X509Certificate2.CreateFromPem(r.Certificate).Subject + "." : "")
            + " The client picks it up with its next policy poll.");
        return 0;
    });

    static string Issue(Store store, string csr, Guid id)
    {
        using var ca = store.Ca();
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(Server.CsrName(csr) + "-" + id.ToString("N"));
        var issued = new CertificateRequest(subject.Build(), Server.Csr(csr).PublicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        issued.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        issued.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        issued.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        issued.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(issued.PublicKey, false));
        issued.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] = (byte)(1 + serial[0] % 127);
        using var cert = issued.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), serial);
        return cert.ExportCertificatePem();
    }

    public static int List(Store store) => store.Use(s =>
    {
        Console.WriteLine($"Policy revision {s.PolicyRevision}, domain only {s.DomainOnly} '{s.AllowedDomain}', admin password {(s.AdminHash.Length > 0 ? "set" : "not set")}, client package {s.Client?.Version ?? "none"}.");
        if (s.Devices.Count == 0) Console.WriteLine("No devices.");
        foreach (var (id, r) in s.Devices.OrderBy(p => p.Value.Registered))
            Console.WriteLine($"{id}  {r.Status,-8}  {r.Code}  last seen {r.LastSeen?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "never"}  {r.State} {r.Detail} {r.Address}".TrimEnd());
        foreach (var id in s.Deleted) Console.WriteLine($"{id}  deleted");
        return 0;
    });

    public static int Ca(Store store) => store.Use(s =>
    {
        using var ca = store.Ca();
        string pem = ca.ExportCertificatePem(), hash = ca.GetCertHashString(HashAlgorithmName.SHA256);
        Console.WriteLine(pem + "\nSHA-256: " + hash + "\n\nFor the client's settings.json:");
        Console.WriteLine($"  \"PublicRootsPem\": [\"{pem.ReplaceLineEndings("\\n")}\"],\n  \"RootSha256Pins\": [\"{hash}\"]");
        return 0;
    });

    public static int SetAdminPassword(Store store, string password) => store.Use(s =>
    {
        (s.AdminSalt, s.AdminHash) = AdminPassword.Create(password);
        Console.WriteLine("Admin password stored; every policy reply carries its salt and hash from now on.");
        return 0;
    });

    public static int Publish(Store store, string msi, string version)
    {
        if (!Version.TryParse(version, out var v)) throw new InvalidDataException("VERSION must look like 1.3.0.0.");
        return store.Use(s =>
        {
            string target = store.PathOf("client.msi");
            File.Copy(msi, target + ".new", true);
            File.Move(target + ".new", target, true);
            using (var stream = File.OpenRead(target)) s.Client = new ClientPackage(v.ToString(), Convert.ToHexString(SHA256.HashData(stream)));
            Console.WriteLine($"Published {msi} as client {s.Client.Version}, SHA-256 {s.Client.Sha256}. Clients only update from an https PortalUrl.");
            return 0;
        });
    }
}

sealed class Store(string dir)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    readonly object gate = new();
    public string Dir => dir;
    public string PathOf(string name) => Path.Combine(dir, name);

    /// <summary>Runs change on the state read fresh from portal.json, under this process's lock and a lock file that
    /// the commands share, then saves it. A change that throws is not saved.</summary>
    public T Use<T>(Func<State, T> change)
    {
        lock (gate)
        {
            Directory.CreateDirectory(dir);
            using var held = Hold();
            string file = PathOf("portal.json");
            var state = File.Exists(file) ? JsonSerializer.Deserialize<State>(File.ReadAllText(file), Json) ?? new() : new State();
            string policy = string.Join("|", state.ProductName, state.Endpoint, state.Port, state.ServerName, state.DomainOnly, state.AllowedDomain, state.AdminSalt, state.AdminHash);
            if (policy != state.PolicySeen) { state.PolicySeen = policy; state.PolicyRevision++; }
            T result = change(state);
            File.WriteAllText(file + ".new", JsonSerializer.Serialize(state, Json));
            File.Move(file + ".new", file, true);
            return result;
        }
    }

    FileStream Hold()
    {
        for (int i = 0; ; i++)
            try { return new FileStream(PathOf("portal.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (i < 400) { Thread.Sleep(25); }
    }

    /// <summary>The test CA, made at first use; call it inside Use.</summary>
    public X509Certificate2 Ca()
    {
        string pfx = PathOf("ca.pfx");
        if (!File.Exists(pfx))
        {
            using var key = RSA.Create(3072);
            var request = new CertificateRequest("CN=BRIDENIA Portal Stand-in Test CA, O=Not for production", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllBytes(pfx, ca.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }
}

sealed class State
{
    public string ProductName { get; set; } = "BRIDENIA VPN"; public string Endpoint { get; set; } = "vpn.corp.example";
    public int Port { get; set; } = 1194; public string ServerName { get; set; } = "vpn.corp.example";
    public bool DomainOnly { get; set; } public string AllowedDomain { get; set; } = "";
    public string AdminSalt { get; set; } = ""; public string AdminHash { get; set; } = "";
    /// <summary>Bumped whenever the settings above change, noticed by comparing them with PolicySeen.</summary>
    public int PolicyRevision { get; set; } public string PolicySeen { get; set; } = "";
    public ClientPackage? Client { get; set; }
    public Dictionary<Guid, DeviceRecord> Devices { get; set; } = [];
    /// <summary>Tombstones of deleted records: their ids answer 410 Gone.</summary>
    public HashSet<Guid> Deleted { get; set; } = [];

    public string? Invalid()
    {
        // The same endpoint rules the client applies to the policy it receives.
        try { ProfilePolicy.ValidateEndpoint(Endpoint ?? "", Port); ProfilePolicy.ValidateEndpoint(ServerName ?? "", Port); }
        catch (InvalidDataException e) { return "endpoint, serverName or port: " + e.Message; }
        return string.IsNullOrWhiteSpace(ProductName) ? "ProductName must not be empty."
            : DomainOnly && string.IsNullOrWhiteSpace(AllowedDomain) ? "Set allowedDomain before domainOnly." : null;
    }
}

sealed class DeviceRecord
{
    public string Status { get; set; } = "Pending"; public string Code { get; set; } = ""; public string Token { get; set; } = "";
    /// <summary>Bumped on every status change; the policy reply's Revision is PolicyRevision + Revision.</summary>
    public int Revision { get; set; }
    public string Csr { get; set; } = ""; public string EnrollmentKey { get; set; } = ""; public string Certificate { get; set; } = "";
    public string[] Hardware { get; set; } = []; public string Domain { get; set; } = ""; public bool DomainJoined { get; set; }
    public DateTimeOffset Registered { get; set; } public DateTimeOffset? LastSeen { get; set; }
    public string State { get; set; } = ""; public string Detail { get; set; } = ""; public string Address { get; set; } = "";
}

sealed record ClientPackage(string Version, string Sha256);
sealed record ActionBody(string? Action);
sealed record ProofBody(DeviceProofData? Data, DeviceSignature? Proof);
sealed record BindBody(string? PublicKey, string[]? Fingerprint, DeviceSignature? Proof);
sealed record PolicyReply(string Status, string Certificate, string ProductName, string Endpoint, int Port, string ServerName, int Revision,
    string AdminSalt, string AdminHash, bool DomainOnly, string AllowedDomain);
