/*
 * Shared message format and access rules for a control channel. Requests and replies travel as
 * compact JSON whose property names match regardless of case. Roles.For uses the admin and user
 * SIDs from PackageSettings to map a Windows identity to Admin, User or Viewer.
 */
using System.Text.Json;

namespace Bridenia.Vpn;

public static class Wire
{
  public const string PipeName = "BRIDENIA.DomainVpn.v1";
  public const string ServiceName = "BrideniaVpnGuardian";
  public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = false };
  public static readonly string DataRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIDENIA", "VPN");

  public static string Encode<T>(T value) => JsonSerializer.Serialize(value, Json);
  /// <summary>
  /// JSON that deserializes to null, such as the text "null", raises InvalidDataException.
  /// Malformed text fails inside the serializer instead.
  /// </summary>
  public static T Decode<T>(string text)
    => JsonSerializer.Deserialize<T>(text, Json) ?? throw new InvalidDataException("Empty message.");
}

public sealed record Request(string Operation, string? Id = null, string? Name = null, string? Content = null, string? Username = null, string? Password = null, bool? Enabled = null, string? AdminPassword = null);
public sealed record Reply(bool Ok, string Message, Snapshot? Status = null);

public static class Roles
{
  /// <summary>
  /// Admin takes precedence. A member of both groups is Admin, and a member of neither is Viewer.
  /// </summary>
  public static AccessRole Evaluate(bool adminMember, bool userMember)
    => adminMember ? AccessRole.Admin : userMember ? AccessRole.User : AccessRole.Viewer;
  public static AccessRole For(System.Security.Principal.WindowsIdentity identity, PackageSettings settings)
  {
    var principal = new System.Security.Principal.WindowsPrincipal(identity);
    // A blank SID counts as "not a member", so an unset setting never grants that role. A
    // non-blank but malformed SID throws from the SecurityIdentifier constructor.
    bool In(string sid) => !string.IsNullOrWhiteSpace(sid) && principal.IsInRole(new System.Security.Principal.SecurityIdentifier(sid));
    return Evaluate(In(settings.AdminSid), In(settings.UserSid));
  }

  /// <summary>
  /// Viewer is the only role that fails both checks.
  /// </summary>
  public static bool CanUseProfiles(AccessRole role) => role is AccessRole.User or AccessRole.Admin;
  public static bool CanAdminister(AccessRole role) => role is AccessRole.Admin;
}
