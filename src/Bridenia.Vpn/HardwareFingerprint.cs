/*
 * Reads the firmware SMBIOS table once, on first use of Ids, and passes its bytes to
 * HardwareIdentity.FromSmbios; an empty array results when the table is missing, over 1 MiB, or
 * the second read returns another size.
 */
using System;
using System.Runtime.InteropServices;

namespace Bridenia.Vpn;

internal static class HardwareFingerprint
{
    // One-shot read of the firmware SMBIOS table ('RSMB').
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint provider, uint table, byte[]? buffer, uint size);

    public static string[] Ids => identifiers.Value;

    private static readonly Lazy<string[]> identifiers = new(() =>
    {
        // A null buffer with size zero only asks for the byte count needed.
        uint size = GetSystemFirmwareTable(0x52534D42 /* 'RSMB' */, 0, null, 0);
        if (size > 1024 * 1024 || size == 0) return Array.Empty<string>();

        var table = new byte[size];
        if (GetSystemFirmwareTable(0x52534D42, 0, table, size) != size)
            return Array.Empty<string>();

        return HardwareIdentity.FromSmbios(table);
    });
}
