/*
 * A password is needed only when bound is true and the status is not exactly "Revoked", "Pending"
 * or "Denied".
 */
namespace Bridenia.Vpn;
public static class RemovalPolicy
{
 public static bool RequiresPassword(bool bound,string verifiedStatus)
  => bound && verifiedStatus is not ("Revoked"or"Pending"or"Denied");
}
