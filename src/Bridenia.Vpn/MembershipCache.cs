/*
 * Caches an access role per account SID string and keeps it current from Active Directory. Get
 * reads only the cache: it returns the stored role while the last confirmation is at most 15
 * minutes old, returns Denied otherwise, and marks the entry as recently seen. RefreshActive is
 * meant to be called repeatedly; each time, it starts a background Query for every entry that is
 * due, was seen in the last 30 minutes and is not already being queried. Results and failures are
 * written back under the entry's own lock, and the changed callback reports role changes and
 * failures outside that lock.
 */
using System.Collections.Concurrent;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Bridenia.Vpn;

sealed class MembershipCache
{
    private readonly PackageSettings settings;
    private readonly Action<string, AccessRole> changed;
    private readonly Action<string> log;
    /// <summary>
    /// Each Entry also serves as the lock for its own fields; Get adds entries and this class never
    /// removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> users = new();

    public MembershipCache(PackageSettings settings, Action<string, AccessRole> changed, Action<string> log)
    {
        this.settings = settings;
        this.changed = changed;
        this.log = log;
    }

    /// <summary>
    /// A SID seen for the first time gets an entry with no confirmation, so it reads as Denied
    /// until a refresh completes. Example: confirmed at 10:00, the role is returned until 10:15 and
    /// Denied after that.
    /// </summary>
    public AccessRole Get(string sid)
    {
        var entry = users.GetOrAdd(sid, _ => new Entry());
        lock (entry)
        {
            entry.LastSeen = DateTime.UtcNow;
            return entry.Confirmed != default && DateTime.UtcNow - entry.Confirmed <= TimeSpan.FromMinutes(15) ? entry.Role : AccessRole.Denied;
        }
    }

    public void RefreshActive()
    {
        foreach (var pair in users)
        {
            var entry = pair.Value;
            lock (entry)
            {
                // Busy stops a second query for the same SID. Entries not seen for 30 minutes stop
                // refreshing, so once 15 minutes pass Get returns Denied for them.
                if (entry.Busy || entry.NextRefresh > DateTime.UtcNow || entry.LastSeen < DateTime.UtcNow.AddMinutes(-30))
                {
                    continue;
                }
                // Busy is set before the lock is released, so a concurrent pass skips this entry.
                entry.Busy = true;
            }
            Task.Run(() =>
            {
                try
                {
                    var role = Query(pair.Key);
                    bool changedRole;
                    lock (entry)
                    {
                        // There is no notification on the first confirmation, because Confirmed is
                        // still default at that point.
                        changedRole = entry.Confirmed != default && entry.Role != role;
                        entry.Role = role;
                        entry.Confirmed = DateTime.UtcNow;
                        // Granted roles are rechecked every 5 minutes, well inside Get's 15-minute
                        // window; denied ones every minute.
                        entry.NextRefresh = DateTime.UtcNow.AddSeconds(role == AccessRole.Denied ? 60 : 300);
                    }
                    if (changedRole)
                    {
                        changed(pair.Key, role);
                    }
                }
                catch (Exception exception)
                {
                    // A failure leaves Confirmed unchanged but sets Role to Denied. A
                    // never-confirmed entry keeps its default NextRefresh and is retried on the
                    // next pass.
                    lock (entry)
                    {
                        entry.Role = AccessRole.Denied;
                        if (entry.Confirmed != default)
                        {
                            entry.NextRefresh = DateTime.UtcNow.AddSeconds(30);
                        }
                    }
                    changed(pair.Key, AccessRole.Denied);
                    log("Membership revalidation failed closed: " + exception.GetType().Name);
                }
                finally
                {
                    lock (entry)
                    {
                        entry.Busy = false;
                    }
                }
            });
        }
    }

    internal AccessRole Query(string sidText)
    {
        // Opens a new connection per call and binds with the process's network credentials over
        // Negotiate. It uses LDAP v3 with signing and sealing, and each request times out after 4
        // seconds.
        using var connection = new LdapConnection(
            new LdapDirectoryIdentifier(settings.Domain, 389),
            CredentialCache.DefaultNetworkCredentials,
            AuthType.Negotiate)
        { Timeout = TimeSpan.FromSeconds(4) };
        connection.SessionOptions.ProtocolVersion = 3;
        connection.SessionOptions.Signing = true;
        connection.SessionOptions.Sealing = true;
        connection.Bind();
        // A base search on the empty DN reads the root DSE, whose defaultNamingContext becomes the
        // root of the user search.
        var root = ((SearchResponse)connection.SendRequest(new SearchRequest("", "(objectClass=*)", SearchScope.Base, "defaultNamingContext")))
            .Entries[0].Attributes["defaultNamingContext"][0]?.ToString();
        if (root == null)
        {
            throw new InvalidOperationException("AD naming context unavailable.");
        }
        var binary = new SecurityIdentifier(sidText);
        var bytes = new byte[binary.BinaryLength];
        binary.GetBinaryForm(bytes, 0);
        // Each byte of the binary SID becomes a backslash escape (bytes 01 05 give \01\05), so the
        // filter matches the binary objectSid value.
        var filter = "(&(objectClass=user)(objectSid=" + string.Concat(bytes.Select(value => "\\" + value.ToString("X2"))) + "))";
        var response = (SearchResponse)connection.SendRequest(new SearchRequest(
            root, filter, SearchScope.Subtree, "distinguishedName", "userAccountControl"));
        // Zero matches and more than one match both deny.
        if (response.Entries.Count != 1)
        {
            return AccessRole.Denied;
        }
        var account = response.Entries[0];
        // This check is skipped when userAccountControl is missing or does not parse as an
        // integer.
        if (int.TryParse(account.Attributes["userAccountControl"]?[0]?.ToString(), out var flags) && (flags & 0x2) != 0)
        {
            return AccessRole.Denied;
        }
        // tokenGroups is read with a base-scope search on the user's own entry, the scope at which
        // AD returns it.
        var groups = ((SearchResponse)connection.SendRequest(new SearchRequest(
            account.DistinguishedName, "(objectClass=*)", SearchScope.Base, "tokenGroups")))
            .Entries[0].Attributes["tokenGroups"];
        if (groups == null)
        {
            return AccessRole.Denied;
        }
        // The binary group SIDs become strings in an ordinal set, so the configured admin and user
        // SIDs must match exactly.
        var sids = groups.GetValues(typeof(byte[])).Cast<byte[]>()
            .Select(bytes => new SecurityIdentifier(bytes, 0).Value).ToHashSet(StringComparer.Ordinal);
        return Roles.Evaluate(sids.Contains(settings.AdminSid), sids.Contains(settings.UserSid));
    }

    private sealed class Entry
    {
        public AccessRole Role = AccessRole.Denied;
        public DateTime Confirmed;
        public DateTime NextRefresh;
        public DateTime LastSeen;
        public bool Busy;
    }
}
