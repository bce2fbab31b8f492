using System.Security.Cryptography;
using System.Text;

namespace Bridenia.Vpn;

/// <summary>Access passwords as held in the package settings and the portal's policy:
/// PBKDF2 (SHA-256) over a random salt, both as Base64 text.</summary>
public static class AdminPassword
{
  /// <summary>
  /// Changing any of these makes every stored hash fail Verify.
  /// </summary>
  private const int Iterations = 600000, SaltSize = 16, HashSize = 32;

  public static (string Salt, string Hash) Create(string password)
  {
    var salt = RandomNumberGenerator.GetBytes(SaltSize);
    return (Convert.ToBase64String(salt), Convert.ToBase64String(Derive(password, salt)));
  }

  public static bool Verify(string password, string salt, string hash)
  {
    if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(hash)) return false;
    // Bad Base64 or a hash of the wrong length yields false; the comparison takes the same time
    // whichever bytes differ.
    try { return CryptographicOperations.FixedTimeEquals(Derive(password, Convert.FromBase64String(salt)), Convert.FromBase64String(hash)); }
    catch (FormatException) { return false; }
  }

  private static byte[] Derive(string password, byte[] salt)
    => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, HashSize);
}
