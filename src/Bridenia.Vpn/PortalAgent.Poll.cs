using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Bridenia.Vpn;

internal sealed partial class PortalAgent
{
    /// <summary>
    /// One poll cycle. A network or parse failure keeps any cached policy in force, and `busy` is
    /// always cleared so the next Poll can start another cycle.
    /// </summary>
    private async Task PollOnce(ConnectionView connection)
    {
        try
        {
            using var http = httpFactory();
            // No token means this PC has not registered. Register returns false when the portal
            // admits only domain PCs and this one is not joined.
            if (identity.Token.Length == 0 && !await Register(http)) return;
            // Binding has to finish first: Proof opens the enrollment key without creating it and
            // throws if it is missing.
            await Bind(http);
            var evidence = DomainEvidence.Create(Effective.AllowedDomain);
            var data = new DeviceProofData(identity.Id, "policy", identity.Token, "", HardwareFingerprint.Ids, "", connection.State, connection.Detail, evidence.Domain, evidence.Joined, connection.Address ?? "");
            using var response = await http.PostAsJsonAsync("api/device/" + identity.Id + "/policy", new { data, proof = await Proof(http, data) });
            Refused(response, "The enrollment server rejected this device's proof. Ask the administrator to check its enrollment, or to revoke and delete its record for a new approval.");
            var value = Validated(await response.Content.ReadFromJsonAsync<Policy>() ?? throw new InvalidDataException("Empty VPN policy."));
            // Policy, identity and Detail change together under the gate, so readers of Approved
            // or Effective never see half an update.
            lock (gate)
            {
                if (policy?.Status != value.Status) log("Enrollment status: " + value.Status + ".");
                policy = value; proofFailed = false;
                PersistPolicy();
                // An empty certificate in an Approved policy keeps the one already held.
                if (value.Status == "Approved" && value.Certificate.Length > 0) identity.Certificate = value.Certificate;
                if (value.Status is "Approved" or "Revoked") identity.Bound = true;
                // An empty admin hash keeps the salt and hash already stored.
                if (value.AdminHash.Length > 0) { identity.AdminSalt = value.AdminSalt; identity.AdminHash = value.AdminHash; }
                Save();
                Detail = value.Status switch
                {
                    // Approved fails only by the policy's domain rule here: proofFailed was just cleared.
                    "Approved" when !Approved => DomainOnlyDetail(value.AllowedDomain),
                    "Approved" => "Approved by the enrollment server.",
                    "Pending" => "Waiting for administrator approval. Approval code: " + identity.Code,
                    "Revoked" => "This PC's VPN access was revoked by the administrator.",
                    _ => "The administrator denied this PC's enrollment."
                };
            }
            if (Approved) updater.Check();
        }
        catch (RecordRemovedException)
        {
            // A new Id changes the default key name and the certificate suffix, so nothing of the
            // old identity is reused.
            lock (gate)
            {
                // The portal deleted this device's record: remove the old identity's keys and certificate as uninstall does
                // (the saved enrollment still holds it), then enroll again under a new identity.
                Cleanup(Path.GetDirectoryName(enrollmentPath)!);
                identity.Id = Guid.NewGuid(); identity.KeyAlias = ""; identity.EnrollmentKeyAlias = ""; identity.Token = ""; identity.Code = "";
                identity.Certificate = ""; identity.AdminSalt = ""; identity.AdminHash = ""; identity.EnrollmentBound = false; identity.Bound = false;
                policy = null; proofFailed = false;
                Native.RejectReparsePath(policyPath); File.Delete(policyPath);
                Save();
                Detail = "This PC's record was deleted from the enrollment server. A new enrollment has started.";
                // The next Poll starts the new enrollment at once instead of waiting out the 45 to
                // 60 second interval.
                next = DateTime.UtcNow;
            }
            log(Detail);
        }
        catch (DeviceProofException e) { lock (gate) { proofFailed = true; Detail = e.Message; } log(e.Message); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or JsonException or InvalidDataException or NotSupportedException)
        {
            lock (gate) Detail = (policy is null ? "Enrollment server unreachable or its reply unreadable; retrying. " : "Enrollment server unreachable or its reply unreadable; the cached VPN policy stays in force. ") + e.Message;
            log(Detail);
        }
        finally { lock (gate) busy = false; }
    }

    /// <summary>
    /// Returns false when the portal admits only domain-joined PCs and this one is not joined,
    /// without asking for a challenge. Otherwise both the device key and the enrollment key sign
    /// the registration.
    /// </summary>
    private async Task<bool> Register(HttpClient http)
    {
        var admission = await http.GetFromJsonAsync<Admission>("api/admission") ?? throw new InvalidDataException("Invalid admission reply.");
        var evidence = DomainEvidence.Create(admission.AllowedDomain);
        if (admission.DomainOnly && !evidence.Joined)
        {
            Detail = DomainOnlyDetail(admission.AllowedDomain);
            return false;
        }
        var challenge = await Challenge(http, "register");
        using var enrollment = EnrollmentKey(true);
        using var device = Key();
        var data = new DeviceProofData(identity.Id, "register", "", DeviceProofProtocol.PublicKey(enrollment), HardwareFingerprint.Ids, SigningRequest(), "", "", evidence.Domain, evidence.Joined, "");
        var proof = new DeviceSignature(challenge.Challenge.Id, DeviceProofProtocol.Sign(device, challenge.Challenge, data), DeviceProofProtocol.Sign(enrollment, challenge.Challenge, data));
        using var response = await http.PostAsJsonAsync("api/device/" + identity.Id + "/register", new { data, proof });
        Refused(response, "The enrollment server refused this PC's registration. Ask the administrator whether this PC may enroll.");
        var registered = await response.Content.ReadFromJsonAsync<Registered>() ?? throw new InvalidDataException("Invalid registration reply.");
        // An empty token would read as "not registered" on the next poll, so it is refused here.
        if (string.IsNullOrEmpty(registered.Token) || string.IsNullOrEmpty(registered.Code)) throw new InvalidDataException("Incomplete registration reply.");
        lock (gate)
        {
            identity.Token = registered.Token; identity.Code = registered.Code; identity.EnrollmentBound = registered.ProofBound;
            Save();
            Detail = "Waiting for administrator approval. Approval code: " + registered.Code;
        }
        log("Registered with the enrollment server. Approval code: " + registered.Code);
        return true;
    }

    private static string DomainOnlyDetail(string domain) => "The enrollment server admits only PCs joined to " + domain + ". Join this PC to that domain.";

    /// <summary>
    /// JSON leaves missing fields null despite the record's types, so each one is checked. Endpoint
    /// and ServerName must both pass with the policy's port.
    /// </summary>
    private static Policy Validated(Policy value)
    {
        if (value.Status is not ("Approved" or "Pending" or "Revoked" or "Denied") || value.ProductName is null || value.Endpoint is null || value.ServerName is null || value.AdminSalt is null || value.AdminHash is null || value.Certificate is null || value.AllowedDomain is null) throw new InvalidDataException("Incomplete VPN policy.");
        ProfilePolicy.ValidateEndpoint(value.Endpoint, value.Port); ProfilePolicy.ValidateEndpoint(value.ServerName, value.Port);
        return value;
    }

    /// <summary>
    /// 410 means the record was deleted, and 401 or 403 that the proof was refused. Any other
    /// failure status throws HttpRequestException, which PollOnce treats as unreachable.
    /// </summary>
    private static void Refused(HttpResponseMessage response, string message)
    {
        if (response.StatusCode == HttpStatusCode.Gone) throw new RecordRemovedException();
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new DeviceProofException(message);
        response.EnsureSuccessStatusCode();
    }
}
