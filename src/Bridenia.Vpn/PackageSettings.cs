/*
 * Immutable, init-only package configuration. Every property has a default, so a partially
 * populated instance still has usable values. Roles.For reads AdminSid and UserSid from it.
 */
namespace Bridenia.Vpn;

public sealed record PackageSettings
{
  public string PortalUrl { get; init; } = "";
  public bool DomainOnly { get; init; } = false;
  public string AllowedDomain { get; init; } = "";
  public string SigningThumbprint { get; init; } = "";
  public bool RequireDomain { get; init; } = true;
  public string AdminPasswordSalt { get; init; } = "";
  public string UserPasswordSalt { get; init; } = "";
  public string UserPasswordHash { get; init; } = "";
  public string AdminPasswordHash { get; init; } = "";
  public string[] PublicRootsPem { get; init; } = [];
  public string ProductName { get; init; } = "BRIDENIA VPN";
  public string Endpoint { get; init; } = "vpn.corp.example";
  public int Port { get; init; } = 1194;
  public string ServerName { get; init; } = "vpn.corp.example";
  public string Domain { get; init; } = "corp.example";
  public string AdminGroup { get; init; } = @"corp.example\vpn-admins";
  public string UserGroup { get; init; } = @"corp.example\vpn-users";
  /// <summary>
  /// Both SIDs default to empty, which makes every identity a Viewer until a SID is set. Roles.For
  /// checks these SIDs and ignores the AdminGroup and UserGroup names.
  /// </summary>
  public string AdminSid { get; init; } = "";
  public string UserSid { get; init; } = "";
  /// <summary>
  /// Two SHA-256 pins are stored as 64-character uppercase hex strings.
  /// </summary>
  public string[] RootSha256Pins { get; init; } = ["4E1DCADAB4108C181669B27EBCFCB98C3021ABACAA910A0CBD59AE7DE52B2A4B", "F02350A20E8AF6FE54E61464D7F2395A37D6366CB4AE59047B10646E065E7EF9"];
  public string VendorSha256 { get; init; } = "";
  public string VendorProductCode { get; init; } = "";
  /// <summary>
  /// A comma-separated list of names with no spaces.
  /// </summary>
  public string VendorFeatures { get; init; } = @"OpenVPN,Drivers,Drivers.OvpnDco,Drivers.TAPWindows6";
  public string HostSha256 { get; init; } = "";
}
