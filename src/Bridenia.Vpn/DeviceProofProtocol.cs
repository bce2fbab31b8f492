using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bridenia.Vpn;

/// <summary>A one-time challenge the portal issues; a proof covers all of it, so it cannot be replayed
/// for another device, another action or after it expires.</summary>
public sealed record DeviceChallenge(string Id, Guid Device, string Action, string Nonce, DateTimeOffset Expires);
/// <summary>What a device asserts to the portal, signed with its machine-held key.</summary>
public sealed record DeviceProofData(Guid Device, string Action, string Token, string PublicKey, string[] Hardware, string Csr, string State, string Detail, string Domain, bool DomainJoined, string Address);
public sealed record DeviceSignature(string Challenge, string Device, string Enrollment);

/// <summary>Device proofs shared by the client and the portal: RSA-PSS SHA-256 over the canonical
/// UTF-8 JSON of the challenge and the whole proof data.</summary>
public static class DeviceProofProtocol
{
  /// <summary>
  /// Property order follows the record declarations; renaming or reordering members changes the
  /// signed bytes and breaks proofs between client and portal.
  /// </summary>
  private static readonly JsonSerializerOptions Canonical = new() { WriteIndented = false };

  public static string PublicKey(RSA key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

  public static string Sign(RSA key, DeviceChallenge challenge, DeviceProofData data)
    => Convert.ToBase64String(key.SignData(Payload(challenge, data), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));

  public static bool Verify(string publicKey, DeviceChallenge challenge, DeviceProofData data, string signature)
  {
    using var key = RSA.Create();
    try
    {
      // A malformed key or signature yields false instead of throwing.
      key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
      return key.VerifyData(Payload(challenge, data), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }
    catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
  }

  /// <summary>
  /// The prefix ties signatures to this purpose and version; changing it invalidates every existing
  /// proof.
  /// </summary>
  private static byte[] Payload(DeviceChallenge challenge, DeviceProofData data)
    => Encoding.UTF8.GetBytes("BRIDENIA-DEVICE-PROOF-1\n" + JsonSerializer.Serialize(challenge, Canonical) + "\n" + JsonSerializer.Serialize(data, Canonical));
}
