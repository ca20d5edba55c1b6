using System.Security.Cryptography;
using System.Text;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Services;

/// <summary>Identité stable d'une partie de la vue unifiée : le même Guid, dérivé de la clé de
/// déduplication, pour la ligne éphémère en ligne et pour sa copie importée.</summary>
public static class UnifiedIdentity
{
    public static Guid ForDedupKey(string dedupKey)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(dedupKey));
        h[6] = (byte)((h[6] & 0x0F) | 0x50); // version 5 (nom)
        h[8] = (byte)((h[8] & 0x3F) | 0x80); // variante RFC 4122
        return new Guid(h.AsSpan(0, 16));
    }

    /// <summary>La ligne importée reprend l'identité de sa ligne éphémère.</summary>
    public static void AdoptRowIdentity(LibraryGameRecord record) => record.Id = ForDedupKey(record.DedupeKey);
}
