/*
 * Builds one self-contained profile text. Each ca, cert, key, tls-auth or tls-crypt line that
 * names a companion file is replaced by that file's contents, wrapped in an inline block with the
 * same tag name. Existing <tag>...</tag> blocks and all other lines are copied unchanged. A
 * companion must be a plain filename in the profile's own folder, at most 128 KiB, and contain a
 * PEM header. The assembled text goes through ProfilePolicy.NormalizeImported before the same
 * string is returned.
 */
using System.Text;

namespace Bridenia.Vpn;

internal static class ProfileBundle
{
    internal static async Task<string> Read(string config)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(config))!;
        var result = new StringBuilder();
        var text = await File.ReadAllTextAsync(config);
        string? inlineBlock = null;
        // Carriage returns are removed so CRLF and LF files split alike; every line is written
        // back with AppendLine.
        foreach (var rawLine in text.Replace("\r", "").Split('\n'))
        {
            var line = rawLine.Trim();
            if (inlineBlock is not null)
            {
                result.AppendLine(rawLine);
                // For example, "<ca>" sets inlineBlock to "ca", and only a trimmed line equal to
                // "</ca>" ends the copy-through.
                if (line == "</" + inlineBlock + ">") inlineBlock = null;
                continue;
            }
            if (line.StartsWith('<'))
            {
                // Trim removes every leading and trailing angle bracket, so "<tls-auth>" yields
                // "tls-auth".
                inlineBlock = line.Trim('<', '>');
                result.AppendLine(rawLine); continue;
            }
            var tokens = ProfilePolicy.Tokenize(line);
            if (tokens.Count > 0 && tokens[0] is "ca" or "cert" or "key" or "tls-auth" or "tls-crypt")
            {
                // Only tls-auth may carry a third token, the key direction. "tls-auth ta.key 1" is
                // accepted, while "ca ca.crt extra" or a bare "ca" is rejected.
                if (tokens.Count < 2 || tokens.Count > (tokens[0] == "tls-auth" ? 3 : 2)) throw new InvalidDataException("Invalid companion certificate/key reference.");
                var name = tokens[1];
                // Rejects names with a directory part, drive or separator, and the names "." and
                // "..", so the path stays inside the profile folder.
                if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name.Any(c => c is '/' or '\\' or ':') || name is "." or "..")
                    throw new InvalidDataException("Keep the profile's certificate/key files beside it and use plain filenames.");
                var path = Path.Combine(folder, name);
                Native.RejectReparsePath(path);
                if (!File.Exists(path)) throw new FileNotFoundException("Missing companion file: " + name + ". Extract the entire exported VPN bundle into one folder before importing.");
                if (new FileInfo(path).Length > 128 * 1024) throw new InvalidDataException("Companion file is too large.");
                var payload = await File.ReadAllTextAsync(path);
                if (!payload.Contains("-----BEGIN ", StringComparison.Ordinal))
                    throw new InvalidDataException("Expected a PEM certificate/key in " + name);
                result.AppendLine("<" + tokens[0] + ">");
                result.AppendLine(payload);
                result.AppendLine("</" + tokens[0] + ">");
                if (tokens.Count == 3)
                {
                    // The direction is moved out of the block onto its own key-direction line
                    // after it, and only 0 or 1 is allowed.
                    if (tokens[2] is not ("0" or "1")) throw new InvalidDataException("Invalid TLS key direction.");
                    result.AppendLine("key-direction " + tokens[2]);
                }
            }
            else
            {
                result.AppendLine(rawLine);
            }
        }
        var bundle = result.ToString();
        ProfilePolicy.NormalizeImported(bundle);
        return bundle;
    }
}
