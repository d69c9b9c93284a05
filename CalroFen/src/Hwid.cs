using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CalroFen;

/// <summary>
/// Stable per-machine identifier, used by every network/account call.
/// Algorithm:
///   raw  = "uuid:"+uuid | "sys:"+serial | "board:"+board   (SMBIOS)
///          else "guid:"+MachineGuid, else "name:"+machine name
///   hash = "v1:" + sha256("kf-hwid|" + raw.join("|")).hex().slice(0,32)
/// The SMBIOS UUID is the "System Information" structure (type 1, byte offset 8);
/// fields join with "|". SHA-256 via System.Security.Cryptography.
/// </summary>
internal static class Hwid
{
    private static string? _value;

    /// <summary>Reads the raw SMBIOS table ('RSMB' provider).</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint provider, uint tableId, byte[]? buffer, uint bufferSize);

    /// <summary>Override for tests: a non-empty value yields a test id derived
    /// from it instead of the machine id.</summary>
    public static string? Override { get; set; }

    public static string Value
    {
        get
        {
            if (Override is { Length: > 0 } ov)
            {
                // The test id has 16 hex characters after "test-" and is not cached, so it never
                // collides with the 32-character machine id.
                return "v1:test-" + Hash(ov)[..16];
            }
            return _value ??= Make();
        }
    }

    private static string Make()
    {
        var raw = new List<string>();
        try { raw.AddRange(Smbios()); } catch { }
        if (raw.Count == 0)
        {
            // machine-guid: "guid:"+value lowercased
            try
            {
                // Registry64 makes a 32-bit process read the same key as a 64-bit one.
                using var k = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var g = k?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrWhiteSpace(g)) raw.Add("guid:" + g.Trim().ToLowerInvariant());
            }
            catch { }
        }
        if (raw.Count == 0)
        {
            // hostname: last resort, alone (no other raw item when reached)
            raw.Add("name:" + Environment.MachineName);
        }
        // 32 hex characters keep 128 of the 256 hash bits, giving a 35-character id. Changing the
        // item order, the prefixes or the salt changes every id.
        return "v1:" + Hash(string.Join("|", raw))[..32];
    }

    /// <summary>sha256("kf-hwid|" + raw) as lowercase hex, without the "v1:"
    /// prefix — callers add it.</summary>
    private static string Hash(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("kf-hwid|" + s)))
            .ToLowerInvariant();

    // ---- SMBIOS raw: type-1 UUID → "uuid", type-1 serial → "sys",
    //      type-2 serial → "board"

    /// <summary>Returns the raw table and walks the structures. Best-effort
    /// (native call), so the caller catches.</summary>
    private static List<string> Smbios()
    {
        var found = new List<string>();
        // needed=0 asks for the size.
        var needed = GetSystemFirmwareTable(0x52534D42u, 0, null, 0);
        if (needed == 0) return found;
        var buf = new byte[needed];
        if (GetSystemFirmwareTable(0x52534D42u, 0, buf, needed) == 0
            || buf.Length < 8) return found;
        // Table length (above the 8-byte header).
        var n = (int)BitConverter.ToUInt32(buf, 4);
        var p = 8;
        // The walk is clamped to the bytes actually returned, even if the header claims more.
        var end = Math.Min(buf.Length, 8 + n);
        while (p + 4 <= end)
        {
            var ty = buf[p];
            var flen = buf[p + 1];
            // A header shorter than 4 bytes, or a structure running past the table, ends the walk
            // instead of misreading the following bytes.
            if (flen < 4 || p + flen > end) break;
            // Formatted area strings: indices 1-based to the strings, ASCII, trimmed.
            var strings = new List<string>();
            string Str(int i)
            {
                // Offsets past this structure's formatted area, and string number 0, yield "" so
                // that short structures are read safely.
                if (i >= flen || buf[p + i] <= 0 || buf[p + i] > strings.Count) return "";
                return strings[buf[p + i] - 1];
            }
            // End of the struct's string area: formatted area + chars up to the
            // double \0.
            var q = p + flen;
            while (q < end && buf[q] != 0)
            {
                var s0 = q;
                while (q < end && buf[q] != 0) q++;
                strings.Add(Encoding.ASCII.GetString(buf, s0, q - s0).Trim());
                q++;
            }
            // With no strings the area is just two zero bytes, so skip both. Otherwise q sits on
            // the second zero and one more step passes it. For example, strings "A" and "B" give
            // the bytes 41 00 42 00 00.
            q = strings.Count == 0 ? p + flen + 2 : q + 1;

            if (ty == 1)
            {
                // At least 24 bytes are needed so that offsets 8 to 23 lie inside the formatted
                // area.
                if (flen >= 24)
                {
                    // SMBIOS UUID: 3 little-endian uint32/uint16s + 8 bytes = .NET
                    // Guid byte layout (offset 8).
                    if (GoodUuid(buf.AsSpan(p + 8, 16))) found.Add("uuid:" + new Guid(buf.AsSpan(p + 8, 16).ToArray()));
                }
                if (GoodSerial(Str(7))) found.Add("sys:" + Str(7));
            }
            else if (ty == 2)
            {
                if (GoodSerial(Str(7))) found.Add("board:" + Str(7));
            }
            else if (ty == 127) break; // structure-table terminator

            p = q;
        }
        return found;
    }

    /// <summary>All-zero, all-ones, or UUIDs whose bytes after the first are
    /// all 0..16 are invalid.</summary>
    private static bool GoodUuid(ReadOnlySpan<byte> u)
    {
        bool allZero = true, allFf = true, seq = true;
        for (var i = 0; i < u.Length; i++)
        {
            if (u[i] != 0) allZero = false;
            if (u[i] != 255) allFf = false;
        }
        // This loop rejects UUIDs whose bytes after the first are all at most 16, such as xx 01 02
        // … 0F.
        for (var i = 1; i < u.Length && seq; i++)
            if (u[i] != 0 && u[i] > 16) seq = false;
        return !allZero && !allFf && !seq;
    }

    /// <summary>Placeholders from various vendors (pairs with GoodUuid).
    /// A serial is accepted if it has length>=4 after trim, is not in the
    /// placeholder set (lowercase compare), and has more than 2 distinct
    /// characters.</summary>
    private static readonly string[] Placeholders =
    {
        "default string", "to be filled by o.e.m.", "to be filled by oem",
        "system serial number", "not applicable", "not specified", "none",
        "n/a", "na", "0", "00000000", "0123456789", "123456789", "1234567890",
        "serial", "base board serial number", "chassis serial number",
        "invalid", "oem", "o.e.m.", "unknown", "empty",
    };

    private static bool GoodSerial(string s)
    {
        s = s.Trim();
        if (s.Length < 4) return false;
        var lower = s.ToLowerInvariant();
        if (Placeholders.Contains(lower)) return false;
        // Serials with at most 2 distinct characters, such as "AAAA" or "ABAB", are rejected.
        return s.Distinct().Count() > 2;
    }
}
