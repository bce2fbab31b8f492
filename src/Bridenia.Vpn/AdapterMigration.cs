/*
 * Renames this deployment's network adapters when the product's adapter name changes, and picks
 * the machine certificate the VPN authenticates with. AdapterMigration compares a name stored in a
 * protected identity file with the current one and renames matching adapters through netsh.
 * Certificates pins CA roots by SHA-256 and returns the newest Personal-store certificate that
 * chains to a pinned root and passes a signing probe.
 */
using System.Net.NetworkInformation; using System.Text; using System.Security.Cryptography; using System.Security.Cryptography.X509Certificates;
namespace Bridenia.Vpn;
static class AdapterMigration {
 public static void Run(string privateRoot,string current,IEnumerable<string> profiles){
  string idFile=Path.Combine(privateRoot,"adapter-identity.txt");Native.RejectReparsePath(idFile);
  // With no stored identity the current name is assumed, so nothing is migrated unless the legacy
  // marker file supplies the old name.
  string oldName=File.Exists(idFile)?File.ReadAllText(idFile).Trim():current;
  if(!File.Exists(idFile)&&File.Exists(Path.Combine(Wire.DataRoot,"legacy-product-code.txt")))oldName="BRIDENIA Domain VPN";
  // Both names must end in " Domain VPN", because per-profile short names are made by stripping
  // that suffix.
  if(oldName!=current&&oldName.EndsWith(" Domain VPN",StringComparison.Ordinal)&&current.EndsWith(" Domain VPN",StringComparison.Ordinal)){
   var map=new Dictionary<string,string>{[oldName]=current,[oldName+" Compatible"]=current+" Compatible"};
   string oldShort=oldName[..^" Domain VPN".Length],newShort=current[..^" Domain VPN".Length];
   // For example, old "A Domain VPN", new "B Domain VPN" and profile 1234abcd-... map adapter "A
   // 1234abcd" to "B 1234abcd"; profile ids that are not GUIDs are ignored.
   foreach(var id in profiles.Where(id=>Guid.TryParse(id,out _)))map[oldShort+" "+id[..8]]=newShort+" "+id[..8];
   foreach(var adapter in NetworkInterface.GetAllNetworkInterfaces()){
    // If an adapter already has the target name the rename is skipped; for adapters outside the
    // map newName is null.
    if(map.TryGetValue(adapter.Name,out string? newName)&&NetworkInterface.GetAllNetworkInterfaces().Any(a=>a.Name==newName))continue;
    if(newName!=null&&Processes.Run(Path.Combine(Environment.SystemDirectory,"netsh.exe"),["interface","set","interface","name="+adapter.Name,"newname="+newName],TimeSpan.FromSeconds(15))!=0)throw new IOException("Could not migrate this deployment's adapter: "+adapter.Name);
   }}
  // Reached only after every rename succeeded, so a failed rename keeps the old identity and is
  // retried next run.
  File.WriteAllText(idFile,current);Native.ProtectFile(idFile);
 }
}

static class Certificates {
 public static(string Thumbprint,string IssuerPem,string State)Select(PackageSettings settings,Action<string>? report=null){
  using var rootStore=new X509Store(StoreName.Root,StoreLocation.LocalMachine);rootStore.Open(OpenFlags.ReadOnly);
  var policyRoots=settings.PublicRootsPem.Select(p=>X509Certificate2.CreateFromPem(p)).ToArray();
  using var _=new CertificateOwners(policyRoots);
  // A root is approved only when its SHA-256 hash is pinned (hex compared ignoring case) and it is
  // currently valid, from either the machine Root store or policy.
  var roots=rootStore.Certificates.Cast<X509Certificate2>().Concat(policyRoots).Where(c=>settings.RootSha256Pins.Contains(c.GetCertHashString(HashAlgorithmName.SHA256),StringComparer.OrdinalIgnoreCase)&&c.NotBefore<=DateTime.Now&&c.NotAfter>DateTime.Now).ToArray();
  report?.Invoke("Approved roots found: "+roots.Length);if(roots.Length==0)throw new InvalidOperationException("Waiting for an approved CA root from domain policy.");
  using var personal=new X509Store(StoreName.My,StoreLocation.LocalMachine);personal.Open(OpenFlags.ReadOnly);
  foreach(var candidate in personal.Certificates.Cast<X509Certificate2>())report?.Invoke($"Candidate: {candidate.Subject}; DNS={candidate.GetNameInfo(X509NameType.DnsName,false)}; private key={candidate.HasPrivateKey}; machine template={IsComputerTemplate(candidate)}; valid={candidate.NotBefore<=DateTime.Now&&candidate.NotAfter>DateTime.Now}");
  // Newest issuance is tried first, later expiry breaking ties; the first candidate passing both
  // checks wins.
  foreach(var cert in personal.Certificates.Cast<X509Certificate2>().Where(c=>Eligible(c,settings,DateTime.Now)).OrderByDescending(c=>c.NotBefore).ThenByDescending(c=>c.NotAfter)){
   using var chain=new X509Chain();
   // Trust is limited to the approved roots; the Root and intermediate CA stores only supply chain
   // links, with no revocation check or download.
   chain.ChainPolicy.TrustMode=X509ChainTrustMode.CustomRootTrust;chain.ChainPolicy.CustomTrustStore.AddRange(roots);chain.ChainPolicy.ExtraStore.AddRange(rootStore.Certificates);
   using var ca=new X509Store(StoreName.CertificateAuthority,StoreLocation.LocalMachine);ca.Open(OpenFlags.ReadOnly);chain.ChainPolicy.ExtraStore.AddRange(ca.Certificates);chain.ChainPolicy.RevocationMode=X509RevocationMode.NoCheck;chain.ChainPolicy.DisableCertificateDownloads=true;
   chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.2"));
   if(!chain.Build(cert)){report?.Invoke("Chain rejected: "+string.Join(", ",chain.ChainStatus.Select(s=>s.Status.ToString())));continue;}
   try{Native.SigningProbe(cert);}catch(CryptographicException caught){report?.Invoke("Signing probe rejected: "+caught.Message);continue;}
   string rootsPem=string.Join("\n",roots.Select(c=>c.ExportCertificatePem()));return(cert.Thumbprint,rootsPem,$"{cert.GetNameInfo(X509NameType.DnsName,false)} · expires {cert.NotAfter:yyyy-MM-dd}");
  }
  throw new InvalidOperationException(settings.RequireDomain?"Waiting for a valid Computer/Machine certificate for this PC, with Client Authentication, an approved CA chain, and a private key readable by SYSTEM. Check AD auto-enrollment and key permissions.":"Waiting for a valid device certificate with Client Authentication, an approved CA chain, and a private key usable by SYSTEM. Deploy the certificate to Local Computer/Personal.");
 }
 internal static bool Eligible(X509Certificate2 certificate,PackageSettings settings,DateTime now){
  // Needs a private key, a start already passed, more than five minutes left, and the Client
  // Authentication EKU; with RequireDomain the DNS name must equal machine name plus domain (PC1
  // and ad.local give PC1.ad.local) and the template must be a computer one.
  return certificate.HasPrivateKey&&certificate.NotBefore<=now&&certificate.NotAfter>now.AddMinutes(5)&&certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Any(e=>e.EnhancedKeyUsages.Cast<Oid>().Any(o=>o.Value=="1.3.6.1.5.5.7.3.2"))&&(!settings.RequireDomain||(string.Equals(certificate.GetNameInfo(X509NameType.DnsName,false),Environment.MachineName+"."+settings.Domain,StringComparison.OrdinalIgnoreCase)&&IsComputerTemplate(certificate)));
 }
 /// <summary>
 /// Reads the template-name extension as a DER BMPString, accepting Machine or Computer ignoring
 /// case; absent or undecodable gives false.
 /// </summary>
 private static bool IsComputerTemplate(X509Certificate2 certificate){var extension=certificate.Extensions.Cast<X509Extension>().FirstOrDefault(e=>e.Oid?.Value=="1.3.6.1.4.1.311.20.2");if(extension==null)return false;try{var reader=new System.Formats.Asn1.AsnReader(extension.RawData,System.Formats.Asn1.AsnEncodingRules.DER);string label=reader.ReadCharacterString(System.Formats.Asn1.UniversalTagNumber.BMPString);return label.Equals("Machine",StringComparison.OrdinalIgnoreCase)||label.Equals("Computer",StringComparison.OrdinalIgnoreCase);}catch(System.Formats.Asn1.AsnContentException){return false;}}
 private sealed class CertificateOwners:IDisposable{private readonly X509Certificate2[] owned;public CertificateOwners(X509Certificate2[] certificates)=>owned=certificates;public void Dispose(){foreach(var certificate in owned)certificate.Dispose();}}
}
