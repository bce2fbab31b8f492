using System.Text.Json.Nodes;
using Xunit;

namespace Bridenia.Vpn.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    private const string Ca = "<ca>\n-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----\n</ca>\n";
    private static string Profile(string extra, string ca = Ca) => "client\ndev tun\nproto udp\nremote vpn.example.com 1194\nremote-cert-tls server\n" + extra + "\n" + ca;

    [Fact]
    public void ImportedProfilesAreRewrittenToTheirSafeForm()
    {
        var output = ProfilePolicy.NormalizeImported("client\r\ndev tun0\r\nproto udp\r\nremote vpn.example.com 1194 udp\r\nns-cert-type server\r\npersist-key\r\nverb 5\r\nauth-user-pass\r\n# note\r\n" + Ca);
        Assert.Equal(["client", "dev tun", "proto udp", "remote vpn.example.com 1194 udp", "remote-cert-tls server", "verb 3", "auth-user-pass {{CREDENTIALS}}", "<ca>", "-----BEGIN CERTIFICATE-----", "MIIB", "-----END CERTIFICATE-----", "</ca>"],
            output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')));
        Assert.False(ProfilePolicy.IsTap(output));
        Assert.True(ProfilePolicy.IsTap(ProfilePolicy.NormalizeImported(Profile("dev tap0"))));
        Assert.Contains("peer-fingerprint", ProfilePolicy.NormalizeImported(Profile("peer-fingerprint AB:CD", ca: "")));
    }

    [Theory]
    [InlineData("script-security 2", Ca)]
    [InlineData("up /tmp/run.sh", Ca)]
    [InlineData("auth-user-pass credentials.txt", Ca)]
    [InlineData("remote https://vpn.example.com", Ca)]
    [InlineData("remote 2001:db8::1 1194", Ca)]
    [InlineData("remote vpn.example.com 70000", Ca)]
    [InlineData("dev null", Ca)]
    [InlineData("proto udp6", Ca)]
    [InlineData("<dh>\n</dh>", Ca)]
    [InlineData("", "")]
    [InlineData("", "<ca>\n-----BEGIN CERTIFICATE-----\n")]
    [InlineData("", "<ca>\n-----BEGIN ENCRYPTED PRIVATE KEY-----\n</ca>")]
    public void UnsafeOrIncompleteProfilesAreRefused(string extra, string ca)
        => Assert.Throws<InvalidDataException>(() => ProfilePolicy.NormalizeImported(Profile(extra, ca)));

    [Fact]
    public void TheDomainProfileNeedsAValidThumbprintAndEndpoint()
    {
        var settings = new PackageSettings();
        var thumbprint = new string('A', 40);
        var profile = ProfilePolicy.Domain(settings, thumbprint, @"C:\ProgramData\ca.pem", "BRIDENIA Domain VPN");
        Assert.Contains("remote vpn.corp.example 1194", profile);
        Assert.Contains("cryptoapicert \"THUMB:" + thumbprint + "\"", profile);
        Assert.Contains("ca \"C:/ProgramData/ca.pem\"", profile);
        Assert.Throws<InvalidDataException>(() => ProfilePolicy.Domain(settings, "not-a-thumbprint", "ca.pem", "adapter"));
        Assert.Throws<InvalidDataException>(() => ProfilePolicy.Domain(settings with { Endpoint = "vpn.corp.example/path" }, thumbprint, "ca.pem", "adapter"));
        Assert.Equal(["verify-x509-name", "VPN Server", "name"], ProfilePolicy.Tokenize("verify-x509-name \"VPN Server\" name # comment"));
        Assert.Throws<InvalidDataException>(() => ProfilePolicy.Tokenize("remote \"vpn"));
    }

    [Fact]
    public async Task BundlesTakeOnlyPemFilesFromBesideTheProfile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "ca.crt"), "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----\n");
        File.WriteAllText(Path.Combine(folder, "ta.key"), "-----BEGIN OpenVPN Static key V1-----\nabcd\n-----END OpenVPN Static key V1-----\n");
        File.WriteAllText(Path.Combine(folder, "plain.txt"), "not a key");
        async Task<string> Read(string extra)
        {
            var path = Path.Combine(folder, "profile.ovpn");
            File.WriteAllText(path, "client\ndev tun\nproto udp\nremote vpn.example.com\nremote-cert-tls server\nca ca.crt\n" + extra);
            return await ProfileBundle.Read(path);
        }
        var bundle = await Read("tls-auth ta.key 1");
        Assert.Contains("<tls-auth>", bundle);
        Assert.Contains("key-direction 1", bundle);
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("tls-auth ../ta.key 1"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("tls-auth ta.key 2"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("cert plain.txt"));
    }

    [Fact]
    public void PasswordsUnlockTheirOwnRoleForFifteenMinutes()
    {
        var (adminSalt, adminHash) = AdminPassword.Create("admin secret");
        var (userSalt, userHash) = AdminPassword.Create("user secret");
        var access = new PasswordAccess(new PackageSettings { RequireDomain = false, AdminPasswordSalt = adminSalt, AdminPasswordHash = adminHash, UserPasswordSalt = userSalt, UserPasswordHash = userHash });
        var now = DateTime.UtcNow;
        Assert.Equal(AccessRole.Admin, access.Unlock("S-1-5-21-1", "admin secret", true, now));
        Assert.Throws<UnauthorizedAccessException>(() => access.Unlock("S-1-5-21-2", "user secret", false, now.AddSeconds(1)));
        Assert.Equal(AccessRole.User, access.Unlock("S-1-5-21-2", "user secret", false, now.AddSeconds(6)));
        Assert.Throws<UnauthorizedAccessException>(() => access.Unlock("S-1-5-21-3", "admin secret", false, now.AddSeconds(12)));
        Assert.Equal(AccessRole.Viewer, access.Get("S-1-5-21-3", now.AddSeconds(13)));
        Assert.Equal(AccessRole.Admin, access.Get("S-1-5-21-1", now.AddMinutes(14)));
        Assert.Equal(["S-1-5-21-1"], access.Expire(now.AddMinutes(15)));
        Assert.Equal(AccessRole.Viewer, access.Get("S-1-5-21-1", now.AddMinutes(14)));
        access.Logout("S-1-5-21-2");
        Assert.Equal(AccessRole.Viewer, access.Get("S-1-5-21-2", now.AddSeconds(7)));
        Assert.False(AdminPassword.Verify("admin secret", adminSalt, userHash));
        Assert.False(AdminPassword.Verify("", "", ""));
        Assert.Throws<UnauthorizedAccessException>(() => new PasswordAccess(new PackageSettings()).Unlock("S-1-5-21-1", "admin secret", true, now));
    }

    [Fact]
    public async Task RolesGrantOnlyWhatTheirGroupsAllow()
    {
        Assert.Equal(AccessRole.Admin, Roles.Evaluate(true, true));
        Assert.Equal(AccessRole.User, Roles.Evaluate(false, true));
        Assert.Equal(AccessRole.Viewer, Roles.Evaluate(false, false));
        Assert.True(Roles.CanUseProfiles(AccessRole.User) && Roles.CanAdminister(AccessRole.Admin));
        Assert.False(Roles.CanUseProfiles(AccessRole.Viewer) || Roles.CanUseProfiles(AccessRole.Denied) || Roles.CanAdminister(AccessRole.User) || Roles.CanAdminister(AccessRole.Denied));
        Assert.True(RemovalPolicy.RequiresPassword(true, "Approved"));
        Assert.False(RemovalPolicy.RequiresPassword(true, "Revoked") || RemovalPolicy.RequiresPassword(true, "Pending") || RemovalPolicy.RequiresPassword(false, "Approved"));

        // A confirmed administrator whose revalidation cannot reach the directory (no LDAP on localhost) is denied at once,
        // not kept for up to 15 minutes; the entry is seeded as a successful query would leave it.
        var revoked = new TaskCompletionSource<AccessRole>(TaskCreationOptions.RunContinuationsAsynchronously);
        var membership = new MembershipCache(new PackageSettings { Domain = "localhost" }, (_, role) => revoked.TrySetResult(role), _ => { });
        membership.Get("S-1-5-21-1");
        var entry = ((System.Collections.IDictionary)typeof(MembershipCache).GetField("users", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(membership)!)["S-1-5-21-1"]!;
        entry.GetType().GetField("Role")!.SetValue(entry, AccessRole.Admin);
        entry.GetType().GetField("Confirmed")!.SetValue(entry, DateTime.UtcNow);
        Assert.Equal(AccessRole.Admin, membership.Get("S-1-5-21-1"));
        membership.RefreshActive();
        Assert.Equal(AccessRole.Denied, await revoked.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal(AccessRole.Denied, membership.Get("S-1-5-21-1"));
    }

    [Fact]
    public void LegacyMigrationKeepsTheDeviceAndOnlyItsOwnFiles()
    {
        var id = Guid.NewGuid();
        var previous = JsonNode.Parse("{\"Id\":\"" + id + "\",\"Token\":\"token\",\"Future\":1}")!;
        var migrated = LegacyMigration.MigratedEnrollment(previous);
        Assert.Equal("BRIDENIA-VPN-" + id.ToString("N"), migrated["KeyAlias"]!.GetValue<string>());
        Assert.Null(previous["KeyAlias"]);
        Assert.Equal("kept", LegacyMigration.MigratedEnrollment(JsonNode.Parse("{\"Id\":\"" + id + "\",\"KeyAlias\":\"kept\"}")!)["KeyAlias"]!.GetValue<string>());
        Assert.Throws<IOException>(() => LegacyMigration.MigratedEnrollment(JsonNode.Parse("{\"Id\":\"" + Guid.Empty + "\"}")!));
        var state = LegacyMigration.MigratedState(JsonNode.Parse("{\"Automatic\":false,\"Removing\":true}")!);
        Assert.False(state["Removing"]!.GetValue<bool>() || state["Automatic"]!.GetValue<bool>());
        Assert.True(LegacyMigration.SamePortal("https://Portal.example/", "https://portal.example"));
        Assert.False(LegacyMigration.SamePortal("http://portal.example", "http://portal.example") || LegacyMigration.SamePortal("https://portal.example", "https://other.example"));

        Assert.True(LegacyCleanup.SameEnrollment(previous, migrated));
        var other = migrated.DeepClone(); other["Token"] = "other";
        var foreign = migrated.DeepClone(); foreign["Id"] = Guid.NewGuid().ToString();
        Assert.False(LegacyCleanup.SameEnrollment(previous, other) || LegacyCleanup.SameEnrollment(previous, foreign));
        var root = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(Path.Combine(root, "Private", "state.bin"), LegacyCleanup.Contained(root, "Private/state.bin"));
        foreach (var escape in new[] { "../outside.bin", "", Path.Combine(root, "x.bin"), "state.bin:stream" })
            Assert.Throws<IOException>(() => LegacyCleanup.Contained(root, escape));
        Assert.True(LegacyCleanup.SamePath(root + Path.DirectorySeparatorChar, root));
    }

    [Fact]
    public void HardwareIdsComeFromSmbiosWithoutPlaceholders()
    {
        var uuid = Guid.NewGuid();
        static byte[] Structure(byte type, byte[] formatted, params string[] strings)
            => [type, (byte)(4 + formatted.Length), 0, 0, .. formatted, .. strings.Length == 0 ? new byte[] { 0 } : strings.SelectMany(s => System.Text.Encoding.ASCII.GetBytes(s + "\0")), 0];
        byte[] table = [.. Structure(1, [1, 2, 0, 3, .. uuid.ToByteArray(), 6], "Maker", "Model", "SN-4711"),
            .. Structure(2, [1, 0, 0, 2], "Maker", "To be filled by O.E.M."),
            .. Structure(3, [0, 3, 0, 1], "00000000"),
            .. Structure(1, [0, 0, 0, 0, .. Enumerable.Repeat((byte)0xFF, 16), 6]),
            .. Structure(127, [])];
        byte[] raw = [0, 3, 4, 0, .. BitConverter.GetBytes(table.Length), .. table];
        Assert.Equal(["system-serial:SN-4711", "uuid:" + uuid.ToString().ToUpperInvariant()], HardwareIdentity.FromSmbios(raw));
        Assert.Empty(HardwareIdentity.FromSmbios(raw[..20]));
    }
}
