/*
 * Keeps a trial's start and last-seen times in several places at once: a registry value, a
 * per-user file, a machine-wide file and a Windows credential. On other systems, files under the
 * user profile take the place of the registry and the credential. Every copy holds the same text:
 * the two Unix-second timestamps joined by bars, followed by an HMAC-SHA256 tag keyed from the
 * hardware id, all Base64-encoded. Load decodes each copy it can read, drops any that fail the tag
 * check, and merges the rest; Save writes every copy. Namespace is part of each location name, so
 * it must hold its final value before anything is read or written.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LicenseCore;
using Microsoft.Win32;

namespace DICOMView;

/// <summary>Salvataggio della prova in modo che resti anche dopo aver eliminato la cartella.</summary>
internal static class TrialStore
{
    /// <summary>
    /// Appended to every file name, registry value name and credential target. ResetAll does
    /// nothing while it is empty.
    /// </summary>
    public static string Namespace = "";
    /// <summary>
    /// Feeds the HMAC key, so records written on another machine, or under a different id, fail
    /// verification and are ignored.
    /// </summary>
    public static string HardwareId = ThisMachine.HardwareId;
    // Più punti di memorizzazione con intestazione diversa così un nuovo
    // avvio soltanto non azzera la prova.
    private const string RegistryPath = @"Software\Sydevio\net.sydevio.ui";
    private static string RegistryValue => "ls" + Namespace;

    /// <summary>
    /// DoNotVerify returns the path even if the folder does not exist yet; WriteFile creates it
    /// when needed.
    /// </summary>
    private static string BaseFolder(Environment.SpecialFolder f) =>
        Path.Combine(Environment.GetFolderPath(f, Environment.SpecialFolderOption.DoNotVerify), ".net.sydevio");

    public static string UserFile => Path.Combine(BaseFolder(Environment.SpecialFolder.LocalApplicationData), "ls-dv" + Namespace + ".dat");
    public static string SharedFile => Path.Combine(BaseFolder(Environment.SpecialFolder.CommonApplicationData), "ls-dv" + Namespace + ".dat");

    private static string CredentialTarget => "net.sydevio.ls/dv" + Namespace;

    /// <summary>
    /// Off Windows, each store becomes its own file in this folder, named by store plus Namespace.
    /// This includes the registry and credential copies.
    /// </summary>
    private static string DevFile(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Caches", "DICOMView-win", "trial", name + Namespace);

    // ----- chiave -----
    private static byte[] Key => SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes("TRIAL_KEY_SALT_PLACEHOLDER|" + HardwareId));

    // ----- codifica -----
    public static string Encode(TrialRecord r)
    {
        // For example, a start of 1700000000 and a last-seen of 1700086400 give
        // "1700000000|1700086400". The Base64 tag is appended after a third bar, and the whole
        // string is Base64-encoded again.
        string payload = $"{r.Start.ToUnixTimeSeconds()}|{r.LastSeen.ToUnixTimeSeconds()}";
        byte[] mac = HMACSHA256.HashData(Key, System.Text.Encoding.UTF8.GetBytes(payload));
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload + "|" + Convert.ToBase64String(mac)));
    }

    public static TrialRecord? Decode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            // Bad Base64 in either layer throws. So do timestamps outside the DateTimeOffset
            // range. The catch turns both into null.
            string raw = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(text.Trim()));
            var parts = raw.Split('|');
            // Base64 never contains a bar, so a genuine record always splits into exactly three
            // parts.
            if (parts.Length != 3) return null;
            if (!long.TryParse(parts[0], out long s) || !long.TryParse(parts[1], out long l))
                return null;
            byte[] mac = Convert.FromBase64String(parts[2]);
            byte[] expected = HMACSHA256.HashData(Key, System.Text.Encoding.UTF8.GetBytes(parts[0] + "|" + parts[1]));
            // The tag is recomputed over the two timestamp fields exactly as Encode built them. A
            // tag of the wrong length also compares as unequal.
            if (!CryptographicOperations.FixedTimeEquals(mac, expected)) return null;
            return new TrialRecord(DateTimeOffset.FromUnixTimeSeconds(s), DateTimeOffset.FromUnixTimeSeconds(l));
        }
        catch { return null; }
    }

    // ----- lettura: conta il fuso più presto -----
    public static TrialRecord? Load()
    {
        // Missing, unreadable or altered copies decode to null and are dropped before merging.
        var all = new[] { Decode(ReadRegistry()), Decode(ReadFile(UserPath)), Decode(ReadFile(SharedPath)) }
            .Where(r => r.HasValue).Select(r => r!.Value).ToList();
        // The credential is consulted only when no registry or file copy survives.
        if (all.Count == 0)
        {
            var c = Decode(ReadCredential());
            if (c.HasValue) all.Add(c.Value);
        }
        if (all.Count == 0) return null;
        // Takes the earliest start and the latest last-seen across all copies. For example, copies
        // (day 1, day 3) and (day 5, day 6) merge to (day 1, day 6).
        return new TrialRecord(all.Min(r => r.Start), all.Max(r => r.LastSeen));
    }

    public static void Save(TrialRecord r)
    {
        string text = Encode(r);
        WriteRegistry(text);
        WriteFile(UserPath, text);
        WriteFile(SharedPath, text);
        // AddCredential writes only when no credential exists yet, so the credential keeps the
        // first record saved while the other copies are overwritten each time.
        AddCredential(text);
    }

    // ----- file -----
    private static string UserPath => OperatingSystem.IsWindows() ? UserFile : DevFile("user");
    private static string SharedPath => OperatingSystem.IsWindows() ? SharedFile : DevFile("shared");

    private static string? ReadFile(string path)
    {
        // A missing or unreadable file yields null, which Load treats as an absent copy.
        try { return File.Exists(path) ? File.ReadAllText(path) : null; } catch { return null; }
    }

    private static void WriteFile(string path, string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing over a hidden file on Windows is refused. The attribute is therefore cleared
            // first and restored after the write.
            if (OperatingSystem.IsWindows() && File.Exists(path))
                File.SetAttributes(path, FileAttributes.Normal);
            File.WriteAllText(path, text);
            if (OperatingSystem.IsWindows())
                File.SetAttributes(path, FileAttributes.Hidden);
        }
        catch { }
    }

    // ----- registro -----
    private static string? ReadRegistry()
    {
        // Off Windows, the registry copy is a plain file.
        if (!OperatingSystem.IsWindows()) return ReadFile(DevFile("registry"));
        try
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // A missing key, missing value or non-string value gives null.
            return k?.GetValue(RegistryValue) as string;
        }
        catch { return null; }
    }

    private static void WriteRegistry(string text)
    {
        if (!OperatingSystem.IsWindows()) { WriteFile(DevFile("registry"), text); return; }
        try
        {
            using RegistryKey k = Registry.CurrentUser.CreateSubKey(RegistryPath)!;
            k.SetValue(RegistryValue, text);
        }
        catch { }
    }

    // ----- gestore credenziali di Windows -----
    [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);

    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Mirrors the native CREDENTIALW layout field for field. Order and types must match for
    /// PtrToStructure and CredWrite to marshal it correctly.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    private static string? ReadCredential()
    {
        if (!OperatingSystem.IsWindows()) return ReadFile(DevFile("credential"));
        try
        {
            // A failed read, such as an unknown target, gives null. On success, the buffer belongs
            // to the API and is released by CredFree in the finally block.
            if (!CredRead(CredentialTarget, CRED_TYPE_GENERIC, 0, out IntPtr buffer)) return null;
            try
            {
                var c = System.Runtime.InteropServices.Marshal.PtrToStructure<CREDENTIAL>(buffer);
                // An empty blob counts as no credential.
                if (c.CredentialBlobSize == 0) return null;
                byte[] data = new byte[(int)c.CredentialBlobSize];
                System.Runtime.InteropServices.Marshal.Copy(c.CredentialBlob, data, 0, data.Length);
                return System.Text.Encoding.UTF8.GetString(data);
            }
            finally { CredFree(buffer); }
        }
        catch { return null; }
    }

    private static void AddCredential(string text)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Mirrors the Windows path below: the credential file is written only once.
            if (ReadFile(DevFile("credential")) is null) WriteFile(DevFile("credential"), text);
            return;
        }
        try
        {
            if (ReadCredential() is not null) return;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
            // The blob is copied into unmanaged memory for CredWrite and freed in the finally
            // block whatever the outcome.
            IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(data, 0, ptr, data.Length);
                // CRED_PERSIST_LOCAL_MACHINE keeps the credential across logon sessions for this
                // user.
                var cred = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = CredentialTarget,
                    CredentialBlobSize = (uint)data.Length,
                    CredentialBlob = ptr,
                    Persist = CRED_PERSIST_LOCAL_MACHINE,
                    UserName = "net.sydevio"
                };
                CredWrite(ref cred, 0);
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr); }
        }
        catch { }
    }

    /// <summary>
    /// Removes the registry value (or its file off Windows) and the per-user file. The shared file
    /// and the credential stay, so Load can still recover the record from them.
    /// </summary>
    public static void RemoveUserCopies()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RegistryPath, true);
                // Passing false means a value that is already gone is not an error.
                k?.DeleteValue(RegistryValue, false);
            }
            catch { }
        }
        else TryDelete(DevFile("registry"));
        TryDelete(UserPath);
    }

    public static void RemoveSharedFile() => TryDelete(SharedPath);

    private static void TryDelete(string path)
    {
        // Resetting attributes to Normal clears read-only and hidden, so the delete is not
        // refused.
        try { if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } }
        catch { }
    }

    public static void ResetAll()
    {
        // An empty Namespace stops the reset, so the unsuffixed locations are never wiped.
        if (Namespace.Length == 0) return;
        RemoveUserCopies();
        RemoveSharedFile();
        if (OperatingSystem.IsWindows())
        {
            // The credential is removed last, after the registry value and both files.
            try { CredDelete(CredentialTarget, CRED_TYPE_GENERIC, 0); } catch { }
        }
        else TryDelete(DevFile("credential"));
    }
}
