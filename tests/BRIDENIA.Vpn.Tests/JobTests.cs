/*
 * Runs the program's own checks as xUnit facts. Two facts call the diagnostics behind the
 * command-line test switches. One builds a package payload in memory and passes the dictionary's
 * GetValueOrDefault to the verifier as its file lookup. One writes a profile into a new temp
 * folder and imports it. One signs device proofs and checks which changed inputs make verification
 * fail. The facts share no state and need no order, since each builds its own inputs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Bridenia.Vpn.Tests;

/// <summary>One test a job that runs here, through the program's own entry points.</summary>
public class JobTests
{
    [Fact] // --test-pipe, and the framing of the service control protocol
    public Task PipeFramingCarriesRequestsAndRefusesOversized() => PackageDiagnostics.TestPipe();

    [Fact] // --test-certificate-policy: an expired certificate among the refused
    public void CertificatePolicyHolds() => PackageDiagnostics.TestCertificatePolicy();

    [Fact] // --verify-package
    public void VerifyPackageRefusesAVendorInstallerThatDiffersFromItsHash()
    {
        var msi = Encoding.UTF8.GetBytes("vendor installer");
        // VendorSha256 is the hash of the same bytes placed under OpenVPN.msi below, so the first
        // verification sees a matching installer.
        var settings = new PackageSettings { AdminSid = "S-1-5-21-1-2-3-512", UserSid = "S-1-5-21-1-2-3-513", VendorSha256 = Convert.ToHexString(SHA256.HashData(msi)) };
        var payload = new Dictionary<string, byte[]>
        {
            ["settings.json"] = Encoding.UTF8.GetBytes(Wire.Encode(settings)),
            ["vendor-hashes.json"] = Encoding.UTF8.GetBytes("{}"),
            ["OpenVPN.msi"] = msi,
            ["ClientRepair.ps1"] = Encoding.UTF8.GetBytes("param()"),
        };
        // The verifier looks files up by name through GetValueOrDefault, so a missing name reaches
        // it as null. With matching bytes it must return 0.
        Assert.Equal(0, PackageDiagnostics.Verify(payload.GetValueOrDefault));
        // Only the installer bytes change, while settings.json keeps the old hash, so the same
        // call must now return 1.
        payload["OpenVPN.msi"] = Encoding.UTF8.GetBytes("another installer");
        Assert.Equal(1, PackageDiagnostics.Verify(payload.GetValueOrDefault));
    }

    [Fact] // --test-import
    public async Task ImportInlinesCompanionFilesAndNamesAMissingOne()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var profile = Path.Combine(folder, "office.ovpn");
        File.WriteAllText(profile, "client\ndev tun\nproto udp\nremote vpn.example.com 1194\nremote-cert-tls server\nca ca.crt\n");
        // The profile refers to ca.crt before that file exists, so the import must throw and name
        // it.
        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => PackageDiagnostics.TestImport(profile));
        Assert.Contains("ca.crt", missing.Message);
        File.WriteAllText(Path.Combine(folder, "ca.crt"), "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----\n");
        await PackageDiagnostics.TestImport(profile);
        // The profile as written has no <ca> block, so finding one here shows the companion file
        // was inlined.
        Assert.Contains("<ca>", await ProfileBundle.Read(profile));
    }

    [Fact] // portal enrollment: a device proof verifies only for its own key, challenge and data
    public void DeviceProofCoversTheChallengeAndEveryField()
    {
        using var key = RSA.Create(2048);
        using var other = RSA.Create(2048);
        var challenge = new DeviceChallenge("c1", Guid.NewGuid(), "policy", "bm9uY2U=", DateTimeOffset.UtcNow.AddMinutes(2));
        var data = new DeviceProofData(challenge.Device, "policy", "token", "", ["uuid:1"], "", "Connected", "", "corp.example", true, "10.8.0.2");
        var signature = DeviceProofProtocol.Sign(key, challenge, data);
        var publicKey = DeviceProofProtocol.PublicKey(key);
        // The client signs the challenge as it arrived over HTTP; the portal verifies against the one it kept.
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Round-tripping through the web JSON options gives the challenge as the client would
        // receive it. A signature over that copy must still verify against the original.
        var received = JsonSerializer.Deserialize<DeviceChallenge>(JsonSerializer.Serialize(challenge, web), web)!;
        Assert.True(DeviceProofProtocol.Verify(publicKey, challenge, data, DeviceProofProtocol.Sign(key, received, data)));
        Assert.True(DeviceProofProtocol.Verify(publicKey, challenge, data, signature));
        // Each failing case changes one input (a data field, the hardware list, the challenge id
        // or the key), and the original signature must then fail.
        Assert.False(DeviceProofProtocol.Verify(publicKey, challenge, data with { State = "Disconnected" }, signature));
        Assert.False(DeviceProofProtocol.Verify(publicKey, challenge, data with { Hardware = ["uuid:2"] }, signature));
        Assert.False(DeviceProofProtocol.Verify(publicKey, challenge with { Id = "c2" }, data, signature));
        Assert.False(DeviceProofProtocol.Verify(DeviceProofProtocol.PublicKey(other), challenge, data, signature));
    }
}
