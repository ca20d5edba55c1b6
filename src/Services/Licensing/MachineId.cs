using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Dallenex.Windows.Services.Licensing;

/// <summary>
/// Identifiant machine STABLE : MachineGuid Windows (registre HKLM) ou machine-id hors Windows,
/// haché SHA-256 ; jamais le nom de la machine. Absent → null.
/// </summary>
public static class MachineId
{
    /// <summary>
    /// Computed once per process; a machine id that appears later is not picked up until restart.
    /// </summary>
    private static readonly Lazy<string?> Cached = new(Compute);

    public static string? Hashed() => Cached.Value;

    /// <summary>Préfixe court (8 hex) du MachineGuid haché, pour l'affichage ; null si absent.</summary>
    public static string? ShortPrefix()
    {
        var full = Hashed();
        // Ids shorter than 8 characters are returned whole; a SHA-256 hex string is always 64, so
        // in practice this takes 8.
        return full is null || full.Length < 8 ? full : full[..8];
    }

    private static string? Compute()
    {
        var raw = ReadRawIdentifier();
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Only the hash leaves this class, so the raw MachineGuid or machine-id is never stored or
        // displayed.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Lower-case hex keeps the value stable for comparisons with the token's "m" field and for
        // the vault entropy.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// L'identifiant de machine brut : MachineGuid Windows (registre HKLM), sinon machine-id
    /// systemd ou dbus ; null si absent.
    /// </summary>
    private static string? ReadRawIdentifier()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // An empty or non-string value counts as absent and yields null.
                if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0) return guid;
            }
            catch { /* ignoré */ }
        }
        else
        {
            try
            {
                // machine-id systemd, à défaut dbus.
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                    {
                        var id = File.ReadAllText(path).Trim();
                        if (id.Length > 0) return id;
                    }
                }
            }
            catch { /* ignoré */ }
        }
        return null;
    }
}
