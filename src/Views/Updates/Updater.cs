using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Updates;
using static Dallenex.Windows.Services.Updates.WinSparkle;

namespace Dallenex.Windows.Views.Updates
{
	/// <summary>
	/// Pont d'exécution entre le canal de mises à jour Win32 (WinSparkle) et l'interface Avalonia.
	///
	/// WinSparkle tourne sur des threads de travail Win32. Jamais l'interface n'est touchée depuis
	/// ses rappels : on marshalle toujours par le dispatcher.
	/// </summary>
	public static class Updater
	{
		/// <summary>
		/// Serializes Start and Stop so that WinSparkle is initialized and cleaned up at most once
		/// at a time.
		/// </summary>
		private static readonly object Gate = new();
		private static bool _started;

		/// <summary>
		/// Garde les délégués vivants aussi longtemps que sparkle peut les appeler.
		/// Un délégué ramassé par le GC, c'est un plantage différé et difficile à attraper.
		/// </summary>
		private static CanShutdownCallback? _canShutdown;
		private static ShutdownRequestCallback? _shutdownRequest;
		private static ErrorCallback? _error;
		private static DidFindUpdateCallback? _didFind;
		private static DidNotFindUpdateCallback? _didNotFind;
		private static UserRunInstallerCallback? _runInstaller;

		/// <summary>
		/// Chemin du journal de diagnostic, fourni par l'environnement. Absent, rien n'est écrit.
		/// </summary>
		private static readonly string LogPath = Banc.Variable("DALLENEX_UPDATE_LOG");

		/// <summary>
		/// Vrai dès qu'un paquet a été refusé : WinSparkle ne peut alors plus fermer l'application
		/// pour l'installer. Écrit depuis le thread WinSparkle : volatile.
		/// </summary>
		private static volatile bool _paquetRefuse;

		/// <summary>
		/// Journal de diagnostic. C'est ce fichier-là, et seulement lui, qui dit pourquoi une mise à jour
		/// n'a jamais été proposée : certificat, signature EdDSA, ou bien la mise à jour est introuvable.
		/// </summary>
		internal static void Log(string message)
		{
			// An unset or empty variable turns logging off entirely; no default file is ever
			// created.
			if (String.IsNullOrEmpty(LogPath)) return;

			try
			{
				File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}");
			}
			catch
			{
				// Le journal est un confort, jamais un risque.
			}
		}

		public static void Start(string? feedUrl = null)
		{
			lock (Gate)
			{
				if (_started) return;

				try
				{
					// Une adresse absente de l'environnement retombe sur la valeur de repli.
					var url = feedUrl ?? Banc.Variable("DALLENEX_APPCAST_URL") ?? "https://updates.example/appcast-win.xml";

					// Only an absolute HTTPS address is accepted; any other scheme leaves the
					// channel off, with _started still false.
					if (!Uri.TryCreate(url, UriKind.Absolute, out var adresse)
						|| !String.Equals(adresse.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
					{
						Log("ERREUR : adresse d'appcast refusée (HTTPS exigé) : " + url + " — canal désactivé.");
						return;
					}

					win_sparkle_set_appcast_url(url);

					// A return value other than 1 means the key was rejected, and the channel
					// stays off rather than running without signature checks.
					if (win_sparkle_set_eddsa_public_key("vTp5B7CMjTW7HW6t2HYVPhcTW+/1DrJnAWDcYocyyp4=") != 1)
					{
						Log("ERREUR : clé publique EdDSA refusée par WinSparkle — canal désactivé.");
						return;
					}

					// Must come before win_sparkle_init, like every other setter here, because the
					// library reads its configuration at init.
					win_sparkle_set_app_details("Régence", "Régence", CurrentVersion());

					win_sparkle_set_registry_path("Software\\Régence\\Dallenex");
					// The interval is in seconds: 86400 seconds is 24 hours.
					win_sparkle_set_update_check_interval(86400);
					win_sparkle_set_lang("fr");

					// While a package has been refused, answering 0 stops WinSparkle from closing
					// the application to run an installer.
					_canShutdown = () => _paquetRefuse ? 0 : 1;
					// This callback arrives on a WinSparkle thread, so closing is posted to the UI
					// thread.
					_shutdownRequest = () => Dispatcher.UIThread.Post(Shutdown);
					_error = () => Log("ERREUR : WinSparkle a refusé ou échoué (signature invalide, flux injoignable, ou paquet illisible).");
					_didFind = () => Log("MISE À JOUR TROUVÉE dans l'appcast.");
					_didNotFind = () => Log("AUCUNE mise à jour : l'application est à jour.");
					_runInstaller = Decider;

					// Each delegate is passed from a static field, so the GC cannot collect it
					// while native code still holds a pointer to it.
					win_sparkle_set_can_shutdown_callback(_canShutdown);
					win_sparkle_set_shutdown_request_callback(_shutdownRequest);
					win_sparkle_set_error_callback(_error);
					win_sparkle_set_did_find_update_callback(_didFind);
					win_sparkle_set_did_not_find_update_callback(_didNotFind);
					win_sparkle_set_user_run_installer_callback(_runInstaller);

					// _started is set only after init succeeds; if any earlier step returns or
					// throws, a later Start may try again.
					win_sparkle_init();
					_started = true;

					Log($"WinSparkle démarré — flux {url}, version {CurrentVersion()}, " +
						$"os {UpdateChannel.SparkleOs}.");

					// A process that is not x64 can find updates but never a matching package, so
					// this is only logged.
					if (UpdateChannel.SparkleOs != "windows-x64")
					{
						Log($"⚠ processus {UpdateChannel.SparkleOs} : le flux ne publie que des paquets windows-x64. "
							+ "Aucune mise à jour ne sera JAMAIS proposée à ce binaire — « à jour » y voudra dire "
							+ "« rien pour moi ». Compiler le banc en x64 (scripts/redeployer-vm.sh).");
					}
				}
				catch (DllNotFoundException)
				{
					Log("WinSparkle.dll introuvable — canal de mises à jour indisponible.");
				}
				catch (Exception exception)
				{
					Log("WinSparkle n'a pas démarré : " + exception.Message);
				}
			}
		}

		public static void Stop()
		{
			lock (Gate)
			{
				if (!_started) return;
				// The flag is cleared before cleanup, so even if cleanup throws, a later Start
				// still runs.
				_started = false;

				try
				{
					win_sparkle_cleanup();
				}
				catch
				{
					// Fermeture : un échec ici ne doit pas masquer l'arrêt de l'application.
				}
			}
		}

		/// <summary>
		/// Vérification demandée par l'utilisateur. Affiche la fenêtre de progression et de résultat.
		/// </summary>
		public static void CheckInteractive(Window? owner = null)
		{
			// Start is tried lazily here, and if it fails the user sees a toast instead of an
			// error.
			if (!_started) Start();

			// This check reads _started outside Gate, which is acceptable because Start has just
			// returned.
			if (!_started)
			{
				ToastCenter.Warning(Loc.T("MisesAJour.CanalMisesJourIndisponible"));
				return;
			}

			// WinSparkle a sa propre fenêtre de résultat natif : elle suffit.
			try
			{
				win_sparkle_check_update_with_ui();
			}
			catch (Exception exception)
			{
				ToastCenter.Error(Loc.T("MisesAJour.MiseJour") + exception.Message);
			}
		}

		/// <summary>Vérifie périodiquement en arrière-plan. Désactivable par l'utilisateur.</summary>
		public static bool AutomaticChecks
		{
			get
			{
				// If the DLL is missing, the property reads as off instead of throwing into the
				// settings UI.
				try { return win_sparkle_get_automatic_check_for_updates() != 0; }
				catch { return false; }
			}
			set
			{
				try { win_sparkle_set_automatic_check_for_updates(value ? 1 : 0); }
				catch { /* L'état par défaut de WinSparkle reste en vigueur. */ }
			}
		}

		/// <summary>
		/// Version en cours d'exécution.
		///
		/// La version INFORMATIONNELLE gagne sur AssemblyVersion ; le suffixe « +&lt;sha&gt; » qu'elle peut
		/// porter est retiré : WinSparkle compare des nombres.
		/// </summary>
		public static string CurrentVersion()
		{
			var assembly = Assembly.GetEntryAssembly() ?? typeof(Updater).Assembly;
			var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
				?.InformationalVersion;

			if (!String.IsNullOrEmpty(informational))
			{
				var plus = informational.IndexOf('+');
				// Requires plus > 0, so a string beginning with "+" is kept as is. For example,
				// "2.4.1+a1b2c3" becomes "2.4.1".
				return plus > 0 ? informational[..plus] : informational;
			}

			return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
		}

		/// <summary>
		/// Décide si WinSparkle peut lancer l'installateur qu'il vient de télécharger : 0 l'accepte,
		/// 1 le refuse. Seul un paquet dont la version lue sur le fichier est plus récente que la
		/// version installée passe.
		/// </summary>
		private static int Decider(string chemin)
		{
			// Both versions are parsed the same way, so they can be compared number by number.
			var courante = VersionDuPaquet.Lire(CurrentVersion());
			var fichier = VersionDuPaquet.Lire(VersionLueSurLeFichier(chemin));

			// If the running version cannot be read, no package can be proven newer, so every
			// package is refused.
			if (courante is null)
			{
				Refuser(chemin, null, fichier, "la version de l'application elle-même est illisible");
				return 1;
			}

			if (VersionDuPaquet.PaquetAcceptable(courante, fichier))
			{
				var message = $"paquet accepté — signature EdDSA vérifiée, version {fichier} > {courante} : {chemin}";
				Log("MISE À JOUR : " + message);
				Journal.Ecrire("MAJ", message);
				return 0;
			}

			Refuser(
				chemin,
				courante,
				fichier,
				fichier is null
					? "la version du fichier est illisible"
					: "le paquet n'est pas plus récent que la version installée");
			return 1;
		}

		/// <summary>
		/// Version annoncée par l'en-tête du fichier téléchargé : version du produit, sinon version du
		/// fichier, sinon ses numéros bruts. Rien de lisible : null.
		/// </summary>
		private static string? VersionLueSurLeFichier(string chemin)
		{
			try
			{
				var info = FileVersionInfo.GetVersionInfo(chemin);

				// ProductVersion is tried first, then FileVersion, and the numeric parts last.
				if (!String.IsNullOrWhiteSpace(info.ProductVersion)) return info.ProductVersion;
				if (!String.IsNullOrWhiteSpace(info.FileVersion)) return info.FileVersion;

				var brute = $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
				// An all-zero numeric version means the file has no version resource, so it counts
				// as unreadable.
				return brute == "0.0.0.0" ? null : brute;
			}
			catch (Exception exception)
			{
				Log("Version du paquet illisible (" + exception.GetType().Name + ") : " + exception.Message);
				return null;
			}
		}

		/// <summary>
		/// Refuse un paquet : le trace, l'efface du disque et prévient l'utilisateur.
		/// </summary>
		private static void Refuser(string chemin, Version? courante, Version? fichier, string raison)
		{
			// Setting the flag first makes can_shutdown refuse even if the steps below fail.
			_paquetRefuse = true;

			var message = $"PAQUET REFUSÉ ({raison}) — version du fichier {fichier?.ToString() ?? "illisible"}, "
				+ $"version installée {courante?.ToString() ?? "illisible"} : {chemin}";
			Log(message);
			Journal.Ecrire("MAJ", message);

			try
			{
				// Deleting the file prevents a refused installer from being launched from disk
				// later.
				File.Delete(chemin);
				Log("Paquet refusé supprimé du disque.");
			}
			catch (Exception exception)
			{
				Journal.Ecrire("MAJ", "le paquet refusé n'a PAS pu être supprimé : " + exception.Message);
			}

			var texte = Loc.T("MisesAJour.MiseJour") + Loc.T("MisesAJour.PaquetRefuse");

			try
			{
				// Decider runs on a WinSparkle thread, so the toast is posted to the UI thread;
				// the text is localized before posting.
				Dispatcher.UIThread.Post(() => ToastCenter.Error(texte));
			}
			catch
			{
				// Sans interface, le refus reste journalisé.
			}
		}

		/// <summary>
		/// Fermeture demandée par WinSparkle avant de lancer l'installateur.
		/// </summary>
		private static void Shutdown()
		{
			Log("WinSparkle demande la fermeture — l'installateur va prendre la main.");

			try
			{
				// Shared channels are closed before the installer replaces the files that use
				// them.
				CoreClient.ShutdownSharedChannels();
			}
			catch
			{
				// La fermeture continue quoi qu'il arrive.
			}

			// Stop is called while Gate is free; Start and Stop take Gate, but this call is
			// reached from a posted UI action.
			Stop();

			if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
			{
				desktop.Shutdown(0);
				return;
			}

			// Without a desktop lifetime there is nothing to shut down gracefully, so the process
			// exits directly.
			Environment.Exit(0);
		}
	}
}
