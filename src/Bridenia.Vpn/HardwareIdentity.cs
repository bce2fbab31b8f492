using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Bridenia.Vpn;

/// <summary>Stable hardware identifiers from the raw SMBIOS table that
/// GetSystemFirmwareTable('RSMB') returns: the system UUID and the system,
/// baseboard and chassis serial numbers, without empty or placeholder values.</summary>
internal static class HardwareIdentity
{
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "None", "N/A", "NA", "Default string", "To be filled by O.E.M.", "Not Specified", "Not Applicable", "Unknown", "Invalid",
        "System Serial Number", "Chassis Serial Number", "Base Board Serial Number", "Serial Number", "SerNum", "0123456789", "123456789"
    };

    public static string[] FromSmbios(byte[] raw)
    {
        // RawSMBIOSData: calling method, major, minor and DMI revision bytes, the table's length, then the table.
        if (raw.Length < 8) return Array.Empty<string>();
        // The declared table length is clamped to the buffer, so a length larger than the data
        // returned cannot move reads past its end.
        int end = (int)Math.Min(8L + BitConverter.ToUInt32(raw, 4), raw.Length);
        var ids = new List<string>();
        void Add(string kind, string value)
        {
            // Values made of one repeated character, such as "00000000", count as placeholders
            // too. Each kind:value pair is kept only once.
            if (value.Length == 0 || Placeholders.Contains(value) || value.All(c => c == value[0]) || ids.Contains(kind + ":" + value)) return;
            ids.Add(kind + ":" + value);
        }
        for (int offset = 8; offset + 4 <= end;)
        {
            // Each structure: type, length, handle, formatted area, then its strings, ended by two zero bytes.
            int type = raw[offset], length = raw[offset + 1], next = offset + length;
            if (length < 4 || next > end) break;
            var strings = new List<string>();
            while (next < end && raw[next] != 0)
            {
                int stop = Array.IndexOf(raw, (byte)0, next, end - next);
                if (stop < 0) stop = end;
                strings.Add(Encoding.ASCII.GetString(raw, next, stop - next).Trim());
                next = stop + 1;
            }
            // This skips the closing zero. With no strings the area is just two zeros and next
            // still sits at offset+length. For example, length 0x1B at offset 100 resumes at 129.
            next = Math.Max(next + 1, offset + length + 2);
            // A string field holds a 1-based index into the strings. An index of 0, an index out
            // of range, or a field past the formatted area gives "".
            string Text(int field) => field < length && raw[offset + field] is > 0 and var index && index <= strings.Count ? strings[index - 1] : "";
            if (type == 1)
            {
                Add("system-serial", Text(0x07));
                var uuid = length >= 0x18 ? raw.AsSpan(offset + 0x08, 16) : default;
                // A UUID of all 0x00 or all 0xFF bytes is not stored.
                if (uuid.IndexOfAnyExcept((byte)0x00) >= 0 && uuid.IndexOfAnyExcept((byte)0xFF) >= 0) Add("uuid", new Guid(uuid).ToString("D").ToUpperInvariant());
            }
            else if (type == 2) Add("baseboard-serial", Text(0x07));
            else if (type == 3) Add("chassis-serial", Text(0x07));
            else if (type == 127) break;
            offset = next;
        }
        return ids.ToArray();
    }
}
