using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Dallenex.Windows.Views.Updates
{
	/// <summary>Le canal de mises à jour de ce processus, au sens de l'attribut sparkle:os de l'appcast.</summary>
	internal static class UpdateChannel
	{
		public static string SparkleOs => "windows-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
	}

	/// <summary>Lecture et comparaison des versions de paquet (« 2.4.1 », « 2.4.1-beta », « 2.4.1.0 »).</summary>
	internal static class VersionDuPaquet
	{
		/// <summary>Les numéros en tête de la chaîne, complétés à quatre ; rien de lisible : null.</summary>
		public static Version? Lire(string? texte)
		{
			if (string.IsNullOrWhiteSpace(texte)) return null;
			var tete = new string(texte.Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
			var parts = tete.Split('.', StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0 || parts.Length > 4) return null;
			var n = new int[4];
			for (int i = 0; i < parts.Length; i++)
				if (!int.TryParse(parts[i], out n[i])) return null;
			return new Version(n[0], n[1], n[2], n[3]);
		}

		/// <summary>Seul un paquet lisible et strictement plus récent que la version installée passe.</summary>
		public static bool PaquetAcceptable(Version courante, Version? fichier) => fichier is not null && fichier > courante;
	}
}
