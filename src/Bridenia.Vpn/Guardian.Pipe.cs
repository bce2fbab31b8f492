/*
 * Serves the service's named pipe, one request per connection. The caller is identified by
 * impersonating it on the pipe, its role is worked out, and the request is handled under the gate
 * lock. Handle dispatches on the operation name, checks the role where the operation needs it,
 * changes stored state and tunnels, saves, and returns a Reply. Any error other than cancellation
 * becomes a failed reply carrying the exception's message. After each exchange the pipe is
 * disconnected so the same instance can wait for the next client.
 */
using System.IO.Pipes;
using System.Security.Principal;

namespace Bridenia.Vpn;

internal sealed partial class Guardian
{
    private async Task Listen(NamedPipeServerStream pipe, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await pipe.WaitForConnectionAsync(token);
                Reply reply;
                try
                {
                    var request = Wire.Decode<Request>(await ReadBounded(pipe, token));
                    WindowsIdentity? caller = null;
                    // RunAsClient runs the delegate under the client's token, so GetCurrent
                    // returns the caller's identity and not the service's; the using disposes that
                    // identity.
                    pipe.RunAsClient(() => caller = WindowsIdentity.GetCurrent());
                    using var identity = caller!;
                    var sid = identity.User?.Value ?? throw new UnauthorizedAccessException("The caller cannot be identified.");
                    // Group roles matter only for domain packages; with RequireDomain off both
                    // values are placeholders and the role comes from password access below.
                    var groups = settings.RequireDomain ? Roles.For(identity, settings) : AccessRole.Viewer;
                    var confirmed = settings.RequireDomain ? membership.Get(sid) : AccessRole.Viewer;
                    // The role is the lower of the token and directory roles by enum order, and a
                    // Denied from the directory wins. For example, groups Administrator with
                    // confirmed User gives User. Certificate-only packages use the caller's
                    // password access at this moment instead.
                    lock (gate)
                    {
                        // Token groups count only as far as the directory still confirms them.
                        var role = !settings.RequireDomain ? passwordAccess.Get(sid, DateTime.UtcNow) : confirmed == AccessRole.Denied || confirmed < groups ? confirmed : groups;
                        reply = Handle(request, role, sid);
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException) { reply = new(false, e.Message); }
                await SendConfirmed(pipe, reply, token);
            }
            catch (Exception) when (token.IsCancellationRequested) { return; }
            catch (Exception e) when (e is IOException or OperationCanceledException) { }
            finally
            {
                // A client that left first leaves the pipe Broken, not connected: disconnect it too, or every later wait fails at once.
                if (!token.IsCancellationRequested) try { pipe.Disconnect(); } catch (InvalidOperationException) { /* nothing to disconnect */ }
            }
        }
    }

    /// <summary>
    /// Stops the running tunnels of profiles this SID owns; the profiles and their files are kept.
    /// </summary>
    private void StopOwnedTunnels(string sid)
    {
        foreach (var owned in state.Profiles.Where(p => p.OwnerSid == sid)) if (tunnels.TryGetValue(owned.Id, out var tunnel)) tunnel.Stop();
    }

    private Reply Handle(Request request, AccessRole role, string sid)
    {
        switch (request.Operation)
        {
            case "status":
                return new(true, "", Snapshot(role, sid));
            case "unlock-admin" or "unlock-user":
                // A missing password is passed as empty; anything Unlock throws reaches the client
                // as a failed reply through Listen.
                var unlocked = passwordAccess.Unlock(sid, request.Password ?? "", request.Operation == "unlock-admin", DateTime.UtcNow);
                return new(true, unlocked + " access unlocked for 15 minutes.");
            case "logout":
                passwordAccess.Logout(sid);
                // Logging out ends the session as expiry does in Tick: the caller's own tunnels stop.
                if (!settings.RequireDomain && portal == null) StopOwnedTunnels(sid);
                return new(true, "Password access ended.");
            case "import":
            {
                User(role);
                // A missing or whitespace-only name is refused; the trimmed name is stored.
                var name = request.Name?.Trim() is { Length: > 0 } given ? given : throw new InvalidDataException("Give the profile a name.");
                // Each import gets a fresh GUID as id, the caller's SID as owner, and empty
                // strings for a missing username or password.
                var profile = new StoredProfile(Guid.NewGuid().ToString(), sid, name, ProfilePolicy.NormalizeImported(request.Content ?? ""), request.Username ?? "", request.Password ?? "");
                state.Profiles.Add(profile); Save();
                Log("Profile imported: " + name);
                return new(true, "Profile imported: " + name);
            }
            case "connect" or "disconnect" or "delete":
            {
                User(role);
                // Owned resolves the id against the caller's SID before any of the three actions
                // runs.
                var profile = Owned(request.Id ?? "", sid);
                if (request.Operation == "connect")
                {
                    if (!tunnels.TryGetValue(profile.Id, out var tunnel)) tunnels[profile.Id] = tunnel = new(profile.Id, profile.Name, Log, tapDriver: true); // Tick configures additional profiles for tap-windows6.
                    // Only the wish to connect is recorded here, so the reply says Connecting
                    // before any tunnel is up.
                    tunnel.Desired = true;
                    return new(true, "Connecting " + profile.Name + ".");
                }
                if (request.Operation == "disconnect")
                {
                    if (tunnels.TryGetValue(profile.Id, out var tunnel)) tunnel.Stop();
                    return new(true, profile.Name + " disconnected.");
                }
                // The tunnel is disposed and the profile dropped from saved state before its
                // folder under privateRoot is deleted.
                if (tunnels.Remove(profile.Id, out var removed)) removed.Dispose();
                state.Profiles.Remove(profile); Save();
                var folder = Path.Combine(privateRoot, profile.Id);
                Native.RejectReparsePath(folder);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Log("Profile deleted: " + profile.Name);
                return new(true, profile.Name + " deleted.");
            }
            case "automatic":
                Admin(role);
                // A request without Enabled is refused, so a missing field cannot flip the
                // setting.
                state.Automatic = request.Enabled ?? throw new InvalidDataException("Say whether automatic connection is enabled.");
                Save();
                // Pausing also drops a manual main-VPN request and stops the main tunnel.
                if (!state.Automatic) { manualDomainRequested = false; domain.Stop(); }
                Log(state.Automatic ? "Automatic connection resumed by a VPN administrator." : "Automatic connection paused by a VPN administrator.");
                return new(true, state.Automatic ? "Automatic connection resumed." : "Automatic connection paused.");
            case "connect-domain":
                Admin(role);
                // MinValue is earlier than any time, so a comparison against nextCertificate
                // treats it as already past.
                manualDomainRequested = true; nextCertificate = DateTime.MinValue;
                return new(true, "Connecting the main VPN.");
            case "disconnect-domain":
                Admin(role);
                manualDomainRequested = false; domain.Stop();
                return new(true, "Main VPN disconnected.");
            case "adopt-pilot":
                Admin(role);
                AdoptPilot();
                return new(true, "Pilot profile adopted.");
            case "authorize-uninstall":
                // The administrator check is skipped only when a portal policy exists and says the
                // uninstall password is not required.
                if (portal?.UninstallPasswordRequired ?? true) Admin(role);
                state.Removing = true; state.RemovalAuthorizedUntil = DateTime.UtcNow.AddMinutes(10);
                domain.Stop(); foreach (var tunnel in tunnels.Values) tunnel.Stop();
                Save();
                Log("Removal authorized; tunnels stopped for Windows Installer.");
                return new(true, "Removal authorized for 10 minutes.");
            default:
                // Unknown operation names come back to the client as a failed reply.
                throw new InvalidDataException("Unknown operation: " + request.Operation);
        }
    }
}
