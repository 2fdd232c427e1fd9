/*
 * Works out one stable identifier for the running machine and the values derived from it. On
 * Windows it tries the SMBIOS system UUID from the firmware table, then the registry machine GUID;
 * on macOS it asks ioreg for the platform UUID; any failure or other OS ends at the computer name.
 * The identifier is read once at type initialization, then passed with the platform label to
 * MachineCode to build Fingerprint, whose formatted text is Code.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LicenseCore
{
    /// <summary>
    /// This process's platform and stable hardware identifier.
    /// </summary>
    public static class ThisMachine
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(
            uint provider, uint tableId, byte[] buffer, uint size);

        /// <summary>
        /// Windows reports PC; every other OS, not only macOS, reports Mac.
        /// </summary>
        public static string Platform
            => OperatingSystem.IsWindows() ? "PC" : "Mac";

        /// <summary>
        /// Static fields initialize in textual order, so HardwareId must stay above Fingerprint or
        /// Fingerprint would be built from null.
        /// </summary>
        public static readonly string HardwareId = ReadHardwareId();
        public static readonly byte[] Fingerprint = MachineCode.Fingerprint(HardwareId, Platform);
        public static string Code => MachineCode.Format(Fingerprint);

        /// <summary>The most stable identifier available here. A PC without a
        /// usable SMBIOS UUID falls through to the registry GUID; a Mac uses the
        /// platform UUID. Anything else uses the computer name.</summary>
        private static string ReadHardwareId()
        {
            // Any exception from the native, registry or process calls is swallowed so type
            // initialization cannot fail; control then falls to the computer name.
            try
            {
                if (OperatingSystem.IsWindows())
                    return SmbiosUuid() ?? MachineGuid() ?? Environment.MachineName;
                if (OperatingSystem.IsMacOS())
                    return MacPlatformUuid() ?? Environment.MachineName;
            }
            catch
            {
            }
            return Environment.MachineName;
        }

        /// <summary>The system UUID from the raw SMBIOS table. An all-zero,
        /// all-ones or well-known placeholder UUID gives null.</summary>
        private static string SmbiosUuid()
        {
            const uint rsmb = 0x52534D42;
            // A null buffer with size zero asks only for the table size; zero means no table.
            uint size = GetSystemFirmwareTable(rsmb, 0, null, 0);
            if (size == 0) return null;
            var buffer = new byte[size];
            // The returned data starts with an 8-byte header: byte 1 is the major version, byte 2
            // the minor, bytes 4 to 7 the table length.
            if (GetSystemFirmwareTable(rsmb, 0, buffer, size) != size || size < 8)
                return null;
            int major = buffer[1], minor = buffer[2];
            // Capping the stated length at the bytes actually returned keeps the walk inside the
            // buffer.
            int limit = (int)Math.Min(BitConverter.ToUInt32(buffer, 4), size - 8);
            int start = 8, end = 8 + limit;
            // Each structure starts with a 4-byte header of type, formatted length and handle; a
            // length under 4 is corrupt and would stop the walk advancing.
            while (start + 4 <= end)
            {
                int type = buffer[start], length = buffer[start + 1];
                if (length < 4) break;
                // Type 1 holds the UUID at offset 8; start + 0x18 <= end checks that all 16 bytes
                // lie inside the data.
                if (type == 1 && length >= 0x19 && start + 0x18 <= end)
                {
                    var uuid = buffer.AsSpan(start + 8, 16);
                    if (IsPlaceholder(uuid)) return null;
                    // From SMBIOS 2.6 the first three UUID fields are little-endian, as
                    // Guid(bytes) expects; earlier tables are read big-endian.
                    var guid = major > 2 || (major == 2 && minor >= 6)
                        ? new Guid(uuid) : new Guid(uuid, bigEndian: true);
                    var text = guid.ToString("D").ToUpperInvariant();
                    return text is "03000200-0400-0500-0006-000700080009" ? null : text;
                }
                // Type 127 marks the end of the table.
                if (type == 127) break;
                // Skips the strings after the formatted area, ended by two zero bytes: with start
                // 8, length 0x18 and strings "A\0\0", the scan stops at 33 and the next structure
                // starts at 35.
                int stringStart = start + length;
                while (stringStart + 1 < end
                    && !(buffer[stringStart] == 0 && buffer[stringStart + 1] == 0))
                    stringStart++;
                start = stringStart + 2;
            }
            return null;
        }

        private static bool IsPlaceholder(ReadOnlySpan<byte> uuid)
        {
            bool zeroed = true, allOnes = true;
            // One pass tracks both flags; either one surviving every byte marks a placeholder.
            foreach (var b in uuid) { zeroed &= b == 0; allOnes &= b == 0xFF; }
            return zeroed || allOnes;
        }

        /// <summary>The Windows computer GUID, a 64-bit view's HKLM only.</summary>
        private static string MachineGuid()
        {
            if (!OperatingSystem.IsWindows()) return null;
            // Registry64 makes a 32-bit process read the native hive rather than the redirected
            // one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid") as string;
            // An empty value gives null so the caller falls through to the computer name.
            return value is { Length: > 0 } ? value.ToUpperInvariant() : null;
        }

        /// <summary>The IOPlatformUUID from ioreg, on Mac only.</summary>
        private static string MacPlatformUuid()
        {
            var startInfo = new ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using var process = Process.Start(startInfo);
            if (process == null) return null;
            // Reading all output before WaitForExit keeps a full pipe from blocking the child.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            foreach (var line in output.Split('\n'))
            {
                if (!line.Contains("\"IOPlatformUUID\"")) continue;
                // A line shaped "IOPlatformUUID" = "value" splits on quotes into the key at index
                // 1 and the value at index 3.
                var parts = line.Split('"');
                if (parts.Length >= 4) return parts[3];
            }
            return null;
        }
    }
}
