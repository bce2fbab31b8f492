/*
 * Checks and rewrites imported VPN client profile text, and builds a fixed profile from package
 * settings. NormalizeImported walks the text line by line. It copies inline certificate blocks
 * through untouched, splits every other line with Tokenize, and checks each directive against an
 * allowlist and per-option rules, using ValidateEndpoint for remote hosts. Some directives are
 * rewritten or dropped. The result is only returned if the profile is a client, names a remote
 * server, verifies the server certificate, and carries a CA or fingerprint. IsTap reads the
 * normalized "dev tap" form that NormalizeImported writes, and Domain reuses ValidateEndpoint
 * before it emits its fixed template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
namespace Bridenia.Vpn;
public static partial class ProfilePolicy
{
 /// <summary>
 /// Names are looked up after leading dashes are stripped and the name is lowercased, so "--Remote"
 /// matches; a name not listed here rejects the whole profile.
 /// </summary>
 static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase){"client","dev","proto","remote","remote-random","resolv-retry","nobind","persist-key","persist-tun","remote-cert-tls","verify-x509-name","data-ciphers","data-ciphers-fallback","cipher","auth","tls-version-min","tls-cipher","tls-ciphersuites","auth-nocache","auth-user-pass","key-direction","ping","ping-restart","connect-retry","connect-timeout","explicit-exit-notify","verb","mute","tun-mtu","mssfix","disable-dco","route","route-metric","route-delay","route-nopull","redirect-gateway","dhcp-option","pull-filter","peer-fingerprint","auth-retry","float","dev-type","topology","ifconfig","route-gateway","pull","tls-client","tls-timeout","reneg-sec","comp-lzo","compress","allow-compression","tls-remote","ns-cert-type"};
 /// <summary>
 /// Block tags are compared case-sensitively, and each tag may appear only once because of the seen
 /// set.
 /// </summary>
 static readonly HashSet<string> Blocks = new(StringComparer.Ordinal){"ca","cert","key","tls-crypt","tls-auth","peer-fingerprint"};
 /// <summary>
 /// The first character must be a letter or digit, followed by up to 252 of letters, digits, dot,
 /// colon or hyphen, so the text is 1 to 253 characters long; the colon lets IPv6 text reach the
 /// address-family check.
 /// </summary>
 [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9.:-]{0,252}$")] private static partial Regex EndpointPattern();
 public static void ValidateEndpoint(string endpoint,int port){if(!EndpointPattern().IsMatch(endpoint)||(IPAddress.TryParse(endpoint,out var ip)&&ip.AddressFamily!=AddressFamily.InterNetwork))throw new InvalidDataException("Use an IPv4 address or DNS hostname, without a URL, path, or spaces.");if(!IPAddress.TryParse(endpoint,out _)&&Uri.CheckHostName(endpoint)!=UriHostNameType.Dns)throw new InvalidDataException("Invalid VPN hostname."); if(port<1||port>65535)throw new InvalidDataException("Port must be between 1 and 65535.");}
 /// <summary>
 /// The size limit counts UTF-8 bytes (524288 = 512 KB), and the encrypted-key markers are searched
 /// across the whole text, inside blocks too.
 /// </summary>
 public static string NormalizeImported(string input){if(Encoding.UTF8.GetByteCount(input)>524288)throw new InvalidDataException("Profile is larger than 512 KB.");if(input.Contains('\0'))throw new InvalidDataException("Profile contains invalid characters.");if(input.Contains("BEGIN ENCRYPTED PRIVATE KEY",StringComparison.Ordinal)||input.Contains("Proc-Type: 4,ENCRYPTED",StringComparison.Ordinal))throw new InvalidDataException("Password-protected private keys require interactive authentication and are not supported in this version.");
 // block holds the open tag name while inside a block; the three flags record the required
 // directives checked after the loop.
 var output=new StringBuilder();string? block=null;bool remote=false,server=false,client=false;var seen=new HashSet<string>();
 // Removing CR first lets CRLF and LF text split the same way; raw is kept so block contents keep
 // their original spacing.
 foreach(var raw in input.Replace("\r","").Split('\n')){var line=raw.Trim();
  // Inside a block, any angle bracket other than the exact matching close tag rejects the profile,
  // so nested or mismatched tags fail.
  if(block is not null){if(line==$"</{block}>"){output.AppendLine(line);block=null;continue;}if(line.Contains('<')||line.Contains('>'))throw new InvalidDataException("Invalid inline certificate/key block.");output.AppendLine(raw);continue;}
  if(line.Length==0||line.StartsWith('#')||line.StartsWith(';'))continue;
  // "<ca>" yields block "ca"; "<ca" also trims to "ca" but is not equal to "<ca>", so it is
  // rejected.
  if(line.StartsWith('<')){block=line.Trim('<','>');if(line!=$"<{block}>"||!Blocks.Contains(block)||!seen.Add(block))throw new InvalidDataException("Unsupported inline block: "+line);output.AppendLine(line);continue;}
  // A line such as `""` tokenizes to nothing and is skipped.
  var parts=Tokenize(line);if(parts.Count==0)continue;var name=parts[0].TrimStart('-').ToLowerInvariant();
  if(!Allowed.Contains(name))throw new InvalidDataException($"Unsupported option '{name}'. Import a self-contained profile without scripts, plugins, includes, file references, or management settings.");
  if(parts.Any(x=>x.Contains('\n')||x.Contains('\r')))throw new InvalidDataException("Invalid directive.");
  if(name=="client")client=true;
  // Adapter numbers are dropped, so "dev tun0" is written as "dev tun"; continue stops the
  // original line from also being copied.
  if(name=="dev"){ if(parts.Count!=2||!Regex.IsMatch(parts[1],"^(tun|tap)[0-9]*$"))throw new InvalidDataException("Use a TUN or TAP adapter profile.");output.AppendLine(parts[1].StartsWith("tap",StringComparison.Ordinal)?"dev tap":"dev tun");continue;}
  if(name=="dev-type"&&(parts.Count!=2||parts[1] is not ("tun"or"tap")))throw new InvalidDataException("Invalid adapter type.");
  // The legacy form is rewritten as remote-cert-tls server and counts as server verification.
  if(name=="ns-cert-type"){ if(parts.Count!=2||parts[1]!="server")throw new InvalidDataException("Only server certificate verification is supported.");output.AppendLine("remote-cert-tls server");server=true;continue;}
  // The value must match EndpointPattern, so it has no quotes or spaces that could break the
  // quoted verify-x509-name output.
  if(name=="tls-remote"){ if(parts.Count!=2||!EndpointPattern().IsMatch(parts[1]))throw new InvalidDataException("Legacy tls-remote needs a simple certificate common name.");output.AppendLine("verify-x509-name \""+parts[1]+"\" name");server=true;continue;}
  if(name=="proto"&&(parts.Count!=2||parts[1] is not ("udp"or"udp4"or"tcp-client"or"tcp4-client")))throw new InvalidDataException("Use an IPv4 UDP or TCP client profile.");
  // The port defaults to 1194 when omitted; "remote h 70000" parses as a number but fails the
  // range check in ValidateEndpoint. The line is then copied as-is below.
  if(name=="remote"){ if(parts.Count is<2 or>4)throw new InvalidDataException("Invalid remote directive.");int remotePort=1194;if(parts.Count>=3&&!int.TryParse(parts[2],out remotePort))throw new InvalidDataException("Invalid remote port.");ValidateEndpoint(parts[1],remotePort);if(parts.Count==4&&parts[3] is not ("udp"or"udp4"or"tcp-client"or"tcp4-client"))throw new InvalidDataException("Invalid remote protocol.");remote=true;}
  // remote-cert-tls, verify-x509-name, a peer-fingerprint directive, ns-cert-type and tls-remote
  // all set the server-verification flag.
  if(name=="remote-cert-tls"){if(parts.Count!=2||parts[1]!="server")throw new InvalidDataException("remote-cert-tls must be server.");server=true;}
  if(name=="peer-fingerprint") server=true;
  if(name=="verify-x509-name"){if(parts.Count is<2 or>3)throw new InvalidDataException("Invalid server certificate name verification.");if(string.IsNullOrWhiteSpace(parts[1])||(parts.Count==3&&parts[2] is not ("subject"or"name"or"name-prefix")))throw new InvalidDataException("Invalid server certificate name verification.");server=true;}
  // Only the bare form is accepted; it is rewritten below to a credentials placeholder.
  if(name=="auth-user-pass"&&parts.Count!=1)throw new InvalidDataException("Credential files are not permitted; enter credentials in the import form.");
  if(name=="dhcp-option"&&(parts.Count<3||parts[1] is not ("DNS"or"DOMAIN"or"DOMAIN-SEARCH")))throw new InvalidDataException("Unsupported DNS directive.");
  // Any verb level becomes 3, persist-key is dropped, and every other accepted line is copied
  // trimmed.
  if(name=="verb")output.AppendLine("verb 3");
  else if(name=="persist-key")continue;
  else if(name=="auth-user-pass")output.AppendLine("auth-user-pass {{CREDENTIALS}}");
  else output.AppendLine(line);
 }
 // Text that ends inside a block is rejected.
 if(block is not null)throw new InvalidDataException("Unclosed certificate/key block.");
 // A peer-fingerprint inline block also counts as server verification.
 if(seen.Contains("peer-fingerprint"))server=true;
 if(!client||!remote||!server)throw new InvalidDataException("A client profile, remote server, and server-certificate verification are required.");
 // The trust anchor can be an inline ca block, a peer-fingerprint block, or a line in the original
 // input that starts with "peer-fingerprint " after leading spaces.
 if(!seen.Contains("ca") && !seen.Contains("peer-fingerprint") && !input.Split('\n').Any(x=>x.TrimStart().StartsWith("peer-fingerprint ")))throw new InvalidDataException("Include an inline CA certificate or server fingerprint.");
 return output.ToString();
}
 /// <summary>
 /// Splits on whitespace. Quotes group text and are removed, a backslash takes the next character
 /// literally, and # or ; at the start of a token ends the line. For example, `verify-x509-name "My
 /// Srv" name #x` gives three tokens, while `a#b` stays one token. An unclosed quote or a trailing
 /// backslash throws.
 /// </summary>
 public static List<string> Tokenize(string line){var result=new List<string>();var current=new StringBuilder();char quote='\0';bool escape=false;foreach(var c in line){if(escape){current.Append(c);escape=false;continue;}if(c=='\\'){escape=true;continue;}if(quote!='\0'){if(c==quote)quote='\0';else current.Append(c);continue;}if(c=='"'||c=='\'')quote=c;else if((c=='#'||c==';')&&current.Length==0)break;else if(char.IsWhiteSpace(c)){if(current.Length>0){result.Add(current.ToString());current.Clear();}}else current.Append(c);}if(escape||quote!='\0')throw new InvalidDataException("Invalid quoting in profile.");if(current.Length>0)result.Add(current.ToString());return result;}
 /// <summary>
 /// Only exact trimmed lines match, so "dev  tap" with two spaces is not detected.
 /// </summary>
 public static bool IsTap(string profile)=>profile.Replace("\r","").Split('\n').Any(line=>{var trimmed=line.Trim();return trimmed=="dev tap"||trimmed=="dev-type tap";});
 /// <summary>
 /// The thumbprint must be exactly 40 hex characters (20 bytes); the endpoint and port are checked
 /// before any text is built.
 /// </summary>
 public static string Domain(PackageSettings settings,string thumbprint,string caPath,string adapter)
 {
  // Backslashes become forward slashes, and quotes and line breaks are removed, so C:\ca\root.crt
  // becomes "C:/ca/root.crt" and a value cannot close the quote or start a new directive.
  string Quote(string value)=>"\""+value.Replace('\\','/').Replace("\"","").Replace("\r","").Replace("\n","")+"\"";
  ValidateEndpoint(settings.Endpoint,settings.Port);
  if(thumbprint.Length!=40||!thumbprint.All(Uri.IsHexDigit))throw new InvalidDataException("Invalid certificate thumbprint.");
  // The endpoint is inserted unquoted, which relies on ValidateEndpoint having excluded spaces;
  // the server name, adapter and CA path go through Quote.
  return $"client\ndev tun\ndev-node {Quote(adapter)}\nproto udp4\nremote {settings.Endpoint} {settings.Port}\nresolv-retry infinite\nnobind\nwindows-driver ovpn-dco\nremote-cert-tls server\nverify-x509-name {Quote(settings.ServerName)} name\ncryptoapicert \"THUMB:{thumbprint}\"\nca {Quote(caPath)}\ndata-ciphers AES-256-GCM:AES-128-GCM:CHACHA20-POLY1305\nping 10\nping-restart 60\nconnect-retry 2 10\nverb 3\n";
 }
}
