using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Desktop.Licensing;

/// <summary>
/// A stable identity for this installation. The licence only works on the
/// device it was issued to, so a copied data folder does not unlock another
/// machine.
/// </summary>
public sealed class DeviceIdentity
{
    private const string Salt = "cytanex-desktop-device-v1:";

    public string DeviceId { get; }
    public string FingerprintHash { get; }
    public string OsVersion { get; } = RuntimeInformation.OSDescription;

    public DeviceIdentity(IOptions<DesktopOptions> options, ILogger<DeviceIdentity> log)
    {
        // The fingerprint hides the machine key: hashing it locally avoids sending
        // a stable machine identifier to the server, and means the key itself never
        // has to leave the device.
        FingerprintHash = Hash(MachineKey(options.Value.DeviceKey));

        var dir = options.Value.LicenseDirectory;
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "device.json");

        Stored? stored = null;
        try
        {
            if (File.Exists(file))
            {
                stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(file));
            }
        }
        catch (JsonException)
        {
            log.LogWarning("device.json was unreadable; a new install id is created.");
        }

        // A copied folder: same id, different machine. A new id means a copied
        // folder is a genuinely new device and has to activate its own licence,
        // which is the whole point of keeping a device limit at all.
        if (stored is not null
            && stored.Fingerprint == FingerprintHash
            && Guid.TryParse(stored.DeviceId, out _))
        {
            DeviceId = stored.DeviceId;
            return;
        }

        if (stored is not null)
        {
            log.LogWarning("This data folder came from another computer; it is treated as a new device.");
        }

        // Also reached on first run, when no device.json exists yet.
        DeviceId = Guid.NewGuid().ToString();
        AtomicFile.WriteAllText(
            file,
            JsonSerializer.Serialize(new Stored(DeviceId, FingerprintHash)));
    }

    private static string Hash(string value)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + value)));

    /// <summary>
    /// Order of preference: configured host key, then the Windows machine GUID, then the machine
    /// name. Prefixes keep the three sources from colliding.
    /// </summary>
    private static string MachineKey(string? hostKey)
    {
        if (!string.IsNullOrWhiteSpace(hostKey))
        {
            return "host-key:" + hostKey;
        }

        if (OperatingSystem.IsWindows())
        {
            var guid = ReadMachineGuid();
            if (!string.IsNullOrEmpty(guid))
            {
                return guid;
            }
        }

        // Last resort: ties the licence to the machine name, which still blocks
        // copying a licence between machines, just less reliably.
        return "host:" + Environment.MachineName;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit registry view is asked for explicitly, so a 32-bit process reads the same
            // key as a 64-bit one.
            using var key = Microsoft.Win32.RegistryKey
                .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private sealed record Stored(string DeviceId, string Fingerprint);
}

internal static class AtomicFile
{
    public static void WriteAllText(string path, string content)
    {
        // Writes to a sibling .tmp file and then moves it over the target, so device.json is never
        // seen half-written.
        var temp = path + ".tmp";
        File.WriteAllText(temp, content);
        File.Move(temp, path, overwrite: true);
    }
}
