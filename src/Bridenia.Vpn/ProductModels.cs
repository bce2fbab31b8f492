/*
 * Defines the records that describe VPN connections, status snapshots, stored profiles and
 * persisted settings, plus an in-memory gate that grants a role per SID. Unlock checks a password
 * against the admin or user salt and hash from PackageSettings and records a timed session. Get
 * reports that role until the session lapses and otherwise falls back to Viewer. Expire sweeps
 * lapsed sessions, and Logout drops one at once. The attempt throttle is a single timestamp shared
 * by every caller.
 */
#nullable disable
namespace Bridenia.Vpn;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed record ConnectionView(string Id, string Name, string State, string Detail, bool Running, string Address = null);
public sealed record Snapshot(string Role, string Endpoint, bool DomainJoined, bool Automatic, string Certificate, ConnectionView Domain, List<ConnectionView> Connections, string[] RecentEvents, string ProductName = "BRIDENIA VPN", bool CertificateOnly = false, bool PortalManaged = false, bool ServerBound = false, bool UninstallPasswordRequired = true);
public sealed class PersistentState { public bool Automatic { get; set; } = true; public List<StoredProfile> Profiles { get; set; } = new List<StoredProfile>(); public bool Removing { get; set; } public DateTime RemovalAuthorizedUntil { get; set; } }
public sealed record StoredProfile(string Id, string OwnerSid, string Name, string Content, string Username, string Password);

/// <summary>Password access gate. A correct password unlocks the requested
/// role for the caller's SID for 15 minutes; failed and successful attempts
/// are throttled to one every 5 seconds.</summary>
public sealed class PasswordAccess
{
	private PackageSettings settings;
	// Per sid: (role, expiry)
	private readonly Dictionary<string, (AccessRole Role, DateTime Until)> sessions;
	private DateTime nextAttempt;
	public PasswordAccess(PackageSettings settings) { this.settings = settings; sessions = new Dictionary<string, (AccessRole, DateTime)>(); }

	public AccessRole Get(string sid, DateTime now)
	{
		// The comparison is strict, so a session unlocked at 10:00 already reads as Viewer at
		// exactly 10:15:00.
		if (sessions.TryGetValue(sid, out var session) && session.Until > now) return session.Role;
		return AccessRole.Viewer;
	}

	public AccessRole Unlock(string sid, string password, bool administrator, DateTime now)
	{
		if (settings.RequireDomain) throw new UnauthorizedAccessException("This package uses AD group authorization.");
		if (now < nextAttempt) throw new UnauthorizedAccessException("Wait before another password attempt.");
		// The slot is consumed before verification, so a wrong password also delays every SID's
		// next attempt.
		nextAttempt = now.AddSeconds(5);
		if (!AdminPassword.Verify(password, administrator ? settings.AdminPasswordSalt : settings.UserPasswordSalt, administrator ? settings.AdminPasswordHash : settings.UserPasswordHash)) throw new UnauthorizedAccessException("Incorrect access password.");
		AccessRole role = administrator ? AccessRole.Admin : AccessRole.User;
		// This overwrites any earlier session, so unlocking again resets the expiry and can change
		// Admin to User.
		sessions[sid] = (role, now.AddMinutes(15));
		return role;
	}

	public void Logout(string sid) { sessions.Remove(sid); }

	public string[] Expire(DateTime now)
	{
		// Keys are copied into an array first because the dictionary cannot be modified while it
		// is being enumerated.
		var expired = sessions.Where(p => p.Value.Until <= now).Select(p => p.Key).ToArray();
		foreach (var sid in expired) sessions.Remove(sid);
		return expired;
	}
}
