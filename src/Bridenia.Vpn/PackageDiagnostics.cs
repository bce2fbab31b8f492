/*
 * Command-line tools for a package build. They cover a certificate policy test against self-signed
 * certificates, a check of the embedded payload and settings, a round trip over a private named
 * pipe, a profile import dry run, an icon writer, and a window preview of a saved status.
 * TestCertificatePolicy and TestPipe throw on the first failure and print PASS lines. Verify
 * collects every problem, prints them, and returns 0 or 1 for use as an exit code.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Bridenia.Vpn;

/// <summary>Packaging diagnostics: the checks a packager runs on a build before signing it.</summary>
internal static class PackageDiagnostics
{
    internal static void TestCertificatePolicy()
    {
        // The same local time is used to set certificate validity and to judge eligibility.
        var now = DateTime.Now;
        var package = new PackageSettings { RequireDomain = false };
        var domain = new PackageSettings { RequireDomain = true, Domain = "corp.example" };
        var machine = Environment.MachineName + "." + domain.Domain;
        // Each call makes a fresh 2048-bit RSA self-signed certificate with one EKU, an optional
        // DNS name and an optional template name, then requires Eligible to give the expected
        // answer.
        void Expect(bool eligible, PackageSettings settings, string rule, DateTimeOffset? notBefore = null, DateTimeOffset? notAfter = null, string eku = "1.3.6.1.5.5.7.3.2", string? dns = null, string? template = null, bool key = true)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + (dns ?? "device"), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(eku) }, false));
            if (dns != null) { var names = new SubjectAlternativeNameBuilder(); names.AddDnsName(dns); request.CertificateExtensions.Add(names.Build()); }
            if (template != null)
            {
                var writer = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
                writer.WriteCharacterString(System.Formats.Asn1.UniversalTagNumber.BMPString, template);
                // The template name is DER-encoded as a BMPString and added as a non-critical
                // extension under that OID.
                request.CertificateExtensions.Add(new X509Extension("1.3.6.1.4.1.311.20.2", writer.Encode(), false));
            }
            using var made = request.CreateSelfSigned(notBefore ?? now.AddDays(-1), notAfter ?? now.AddYears(1));
            // Re-reading only RawData gives the same certificate without its private key, for the
            // key:false case.
            using var certificate = key ? made : new X509Certificate2(made.RawData);
            // The first mismatch throws, so later rules are not reported.
            if (Certificates.Eligible(certificate, settings, now) != eligible) throw new InvalidDataException("Certificate policy failed: " + rule);
            Console.WriteLine("PASS: " + rule);
        }
        Expect(true, package, "a valid client-authentication certificate with its private key is used");
        Expect(false, package, "a certificate without its private key is refused", key: false);
        Expect(false, package, "a server-authentication-only certificate is refused", eku: "1.3.6.1.5.5.7.3.1");
        Expect(false, package, "an expired certificate is refused", now.AddYears(-2), now.AddDays(-1));
        // An expiry three minutes ahead falls inside the five-minute margin the rule names.
        Expect(false, package, "a certificate expiring within five minutes is refused", now.AddDays(-1), now.AddMinutes(3));
        Expect(false, package, "a certificate not yet valid is refused", now.AddDays(1), now.AddYears(1));
        // Domain cases use this computer's name plus the domain as DNS name, e.g.
        // PC1.corp.example.
        Expect(true, domain, "a domain package uses this PC's Machine-template certificate", dns: machine, template: "Machine");
        Expect(true, domain, "a domain package uses this PC's Computer-template certificate", dns: machine, template: "Computer");
        Expect(false, domain, "a domain package refuses another PC's certificate", dns: "other-pc." + domain.Domain, template: "Machine");
        Expect(false, domain, "a domain package refuses a certificate without the machine template", dns: machine);
        Expect(false, domain, "a domain package refuses a User-template certificate", dns: machine, template: "User");
    }

    /// <summary>
    /// Missing resources come back as null instead of throwing, so each is reported as its own
    /// problem.
    /// </summary>
    internal static int Verify() => Verify(name =>
    {
        try { return Guardian.Resource(name); }
        catch (InvalidDataException) { return null; }
    });

    internal static int Verify(Func<string, byte[]?> payload)
    {
        var problems = new List<string>();
        try
        {
            // A missing or unparsable settings.json is one problem and skips every remaining
            // settings check, including the installer hash.
            var settings = Wire.Decode<PackageSettings>(Encoding.UTF8.GetString(payload("settings.json") ?? throw new InvalidDataException("settings.json is not embedded.")));
            try { ProfilePolicy.ValidateEndpoint(settings.Endpoint, settings.Port); } catch (InvalidDataException e) { problems.Add("Endpoint: " + e.Message); }
            // Needs S-1, then digits, then one or more dash-digit groups: S-1-5-21-100-512 passes,
            // S-1-5 alone fails.
            bool Sid(string sid) => Regex.IsMatch(sid, "^S-1-[0-9]+(-[0-9]+)+$");
            // Matches the sizes AdminPassword uses: after Base64 decoding, a salt of at least 16
            // bytes and a hash of exactly 32; bad Base64 fails.
            bool Secret(string salt, string hash) { try { return Convert.FromBase64String(salt).Length >= 16 && Convert.FromBase64String(hash).Length == 32; } catch (FormatException) { return false; } }
            if (settings.RequireDomain && (!Sid(settings.AdminSid) || !Sid(settings.UserSid))) problems.Add("A domain package needs the SIDs of its administrator and user groups (AdminSid, UserSid).");
            if (!settings.RequireDomain && !Secret(settings.AdminPasswordSalt, settings.AdminPasswordHash)) problems.Add("A certificate-only package needs its administrator password salt and hash.");
            if (!settings.RequireDomain && !Secret(settings.UserPasswordSalt, settings.UserPasswordHash)) problems.Add("A certificate-only package needs its user password salt and hash.");
            // Checked only when a portal is set: it must be an absolute https URI and come with a
            // 40-hex signing thumbprint.
            if (settings.PortalUrl.Length > 0 && (!Uri.TryCreate(settings.PortalUrl, UriKind.Absolute, out var portal) || portal.Scheme != Uri.UriSchemeHttps)) problems.Add("PortalUrl must be an absolute https address.");
            if (settings.PortalUrl.Length > 0 && !Regex.IsMatch(settings.SigningThumbprint, "^[0-9A-Fa-f]{40}$")) problems.Add("A portal package needs the 40-hex thumbprint of its signing certificate (SigningThumbprint).");
            var msi = payload("OpenVPN.msi");
            // Convert.ToHexString gives uppercase hex and the comparison is exact, so a lowercase
            // VendorSha256 is reported as a mismatch.
            if (msi is null) problems.Add("OpenVPN.msi is not embedded. Place the vendor installer in src/Bridenia.Vpn/Payload and rebuild.");
            else if (Convert.ToHexString(SHA256.HashData(msi)) != settings.VendorSha256) problems.Add("OpenVPN.msi does not match VendorSha256 (uppercase SHA-256 hex) in settings.json.");
        }
        catch (Exception e) when (e is InvalidDataException or System.Text.Json.JsonException) { problems.Add("settings.json: " + e.Message); }
        // vendor-hashes.json only has to parse as a string-to-string map.
        try { Wire.Decode<Dictionary<string, string>>(Encoding.UTF8.GetString(payload("vendor-hashes.json") ?? throw new InvalidDataException("it is not embedded."))); }
        catch (Exception e) when (e is InvalidDataException or System.Text.Json.JsonException) { problems.Add("vendor-hashes.json: " + e.Message); }
        // ClientRepair.ps1 is checked for presence only.
        if (payload("ClientRepair.ps1") is null) problems.Add("ClientRepair.ps1 is not embedded.");
        foreach (var problem in problems) Console.WriteLine("PROBLEM: " + problem);
        Console.WriteLine(problems.Count == 0 ? "Package payload verified." : problems.Count + " problem(s) found; fix them before signing.");
        return problems.Count == 0 ? 0 : 1;
    }

    internal static async Task TestPipe()
    {
        // A fresh name on each run keeps the test apart from the service's pipe and from earlier
        // runs.
        var name = "BRIDENIA.DomainVpn.test." + Guid.NewGuid().ToString("N");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var server = Task.Run(async () =>
        {
            // One instance that disconnects each client, as the service's listeners do: a client that connects while
            // the last exchange ends waits for it instead of reaching an instance that is going away.
            await using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // Exactly two exchanges, the echo and the oversized request; the task then ends and is
            // awaited below.
            for (var served = 0; served < 2; served++)
            {
                await pipe.WaitForConnectionAsync(timeout.Token);
                try
                {
                    Reply reply;
                    // The reply echoes operation and content, which the client compares exactly
                    // after decoding.
                    try { var request = Wire.Decode<Request>(await Guardian.ReadBounded(pipe, timeout.Token)); reply = new(true, request.Operation + ":" + request.Content); }
                    catch (InvalidDataException e) { reply = new(false, e.Message); }
                    await Guardian.SendConfirmed(pipe, reply, timeout.Token);
                }
                catch (IOException) { } // The client has gone (a refused one may still have been writing): its own call tells.
                pipe.Disconnect();
            }
        });
        // Non-ASCII letters and a newline in the content test that framing and UTF-8 encoding keep
        // the text intact.
        var echo = await Task.Run(() => Rpc.Call(new Request("status", Content: "Grüße\n{}"), name));
        if (!echo.Ok || echo.Message != "status:Grüße\n{}") throw new IOException("Pipe framing failed: the request did not arrive intact.");
        Console.WriteLine("PASS: a request and its reply cross the pipe intact and the reply is acknowledged.");
        Reply oversized;
        // The server stops reading at the limit: a refusal reply and a connection closed before the request was written both mean "refused".
        try { oversized = await Task.Run(() => Rpc.Call(new Request("import", Content: new string('x', 800 * 1024)), name)); }
        catch (IOException e) { oversized = new(false, "the server closed the connection: " + e.Message); }
        // 800 × 1024 = 819,200 x characters, one byte each in UTF-8, must be refused by
        // ReadBounded; acceptance fails the test.
        if (oversized.Ok) throw new IOException("Pipe framing failed: an oversized request was accepted.");
        // Awaiting the server task surfaces any exception it threw, bounded by the same 30-second
        // timeout.
        await server.WaitAsync(timeout.Token);
        Console.WriteLine("PASS: an oversized request is refused: " + oversized.Message);
    }

    internal static async Task TestImport(string path)
    {
        var bundle = await ProfileBundle.Read(path);
        // Prints the profile as the service would store it.
        Console.WriteLine(ProfilePolicy.NormalizeImported(bundle));
    }

    internal static void MakeIcon(string path)
    {
        // An .ico of PNG images, one for each size Windows asks for.
        var sizes = new[] { 16, 32, 48, 256 };
        // Each size is drawn into its own bitmap and kept as PNG bytes.
        var images = sizes.Select(size =>
        {
            using var bitmap = new Bitmap(size, size);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The margin is a sixteenth of the size: at 16 px the edge is 1 and the side 14.
                float edge = size / 16f, side = size - 2 * edge;
                using var shape = new GraphicsPath();
                // Two quarter arcs form the rounded top, two lines meet at a point at the bottom
                // centre, and CloseFigure joins back to the start.
                shape.AddArc(edge, edge, side / 2, side / 2, 180, 90);
                shape.AddArc(edge + side / 2, edge, side / 2, side / 2, 270, 90);
                shape.AddLine(edge + side, edge + side / 2, edge + side / 2, edge + side);
                shape.AddLine(edge + side / 2, edge + side, edge, edge + side / 2);
                shape.CloseFigure();
                // A 90-degree gradient runs from the lighter blue at the top to the darker blue at
                // the bottom.
                using var fill = new LinearGradientBrush(new RectangleF(0, 0, size, size), Color.FromArgb(0, 94, 184), Color.FromArgb(0, 48, 110), 90f);
                graphics.FillPath(fill, shape);
                using var font = new Font(FontFamily.GenericSansSerif, size * 0.42f, FontStyle.Bold, GraphicsUnit.Pixel);
                using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                // The letter is centred in a box lifted by 6% of the size.
                graphics.DrawString("B", font, Brushes.White, new RectangleF(0, -size * 0.06f, size, size), format);
            }
            using var png = new MemoryStream();
            bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            return png.ToArray();
        }).ToArray();
        using var output = new BinaryWriter(File.Create(path));
        // ICO header, little-endian as BinaryWriter writes it: reserved 0, type 1 for icon, then
        // the image count.
        output.Write((short)0); output.Write((short)1); output.Write((short)sizes.Length);
        // Image data starts after the 6-byte header and one 16-byte entry per image: 70 for four
        // sizes.
        var offset = 6 + 16 * sizes.Length;
        for (var index = 0; index < sizes.Length; index++)
        {
            // Width and height bytes: 256 becomes 0 through % 256, which ICO reads as 256. Colour
            // count and reserved are 0.
            output.Write((byte)(sizes[index] % 256)); output.Write((byte)(sizes[index] % 256)); output.Write((byte)0); output.Write((byte)0);
            // One plane and 32 bits per pixel, then the PNG's length and its offset in the file.
            output.Write((short)1); output.Write((short)32); output.Write(images[index].Length); output.Write(offset);
            offset += images[index].Length;
        }
        // Images follow in the same order as their entries, matching the offsets computed above.
        foreach (var image in images) output.Write(image);
        Console.WriteLine("Icon written: " + path);
    }

    internal static void Preview(string path)
    {
        // Only a saved reply that holds a Status can be previewed.
        var status = Wire.Decode<Reply>(File.ReadAllText(path)).Status ?? throw new InvalidDataException("The file holds no service status. Save the output of BRIDENIA.Vpn.exe --status and preview that.");
        Application.Run(new MainForm(status));
    }
}
