/*
 * Four access levels valued 0 to 3; Denied has the highest number, above Admin.
 */
namespace Bridenia.Vpn;
public enum AccessRole { Viewer = 0, User = 1, Admin = 2, Denied = 3 }
