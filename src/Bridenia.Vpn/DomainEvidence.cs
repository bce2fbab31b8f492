/*
 * Captures the joined domain and whether it matches the expected one; an empty domain never
 * matches.
 */
namespace Bridenia.Vpn;
internal sealed record DomainEvidence(string Domain,bool Joined){
 internal static DomainEvidence Create(string expectedDomain){string d=Native.GetJoinedDomain();return new DomainEvidence(d,d.Length>0&&string.Equals(d,expectedDomain,StringComparison.OrdinalIgnoreCase));}
}
