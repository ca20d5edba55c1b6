using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Resources;
using static Dallenex.Windows.Services.Banc;

namespace Dallenex.Windows.Localization;

/// <summary>
/// Textes de l interface, tirés des ressources dans la langue courante.
/// Une clé manquante s affiche telle quelle ; l exécution ne plante jamais.
/// </summary>
public static class Loc
{
    private static readonly ResourceManager Ressources =
        new("Dallenex.Windows.Localization.Strings", typeof(Loc).Assembly);

    /// <summary>
    /// Journal des traductions sur la sortie d erreur : une ligne par clé demandée, avec la
    /// culture et le texte obtenu. Actif seulement si DALLENEX_LOC_TRACE vaut 1.
    /// </summary>
    private static TextWriter? ArmerLeJournal()
    {
        // The log is set up once, when the class is first used; changing the variable later has no
        // effect.
        if (Variable("DALLENEX_LOC_TRACE") != "1") return null;

        try
        {
            return new StreamWriter(Console.OpenStandardError(), new System.Text.UTF8Encoding(false))
            {
                AutoFlush = true,
            };
        }
        catch (Exception)
        {
            // If the standard error stream cannot be opened, Console.Error is used instead.
            return Console.Error;
        }
    }

    private static readonly TextWriter? Journal = ArmerLeJournal();

    public static CultureInfo Culture { get; private set; } = CultureInfo.CurrentUICulture;

    /// <summary>Levé quand la langue de l'interface change en cours de route.</summary>
    public static event EventHandler? CultureChanged;

    /// <summary>
    /// Langue demandée par DALLENEX_LANG ; absente ou inconnue, la langue du système.
    /// </summary>
    public static void SuivreLeSysteme()
    {
        var demandee = Variable("DALLENEX_LANG");
        if (!string.IsNullOrWhiteSpace(demandee))
        {
            try
            {
                // Trim lets a value with stray spaces still name a valid culture.
                Utiliser(CultureInfo.GetCultureInfo(demandee.Trim()));
                return;
            }
            catch (CultureNotFoundException) { }
        }

        Utiliser(CultureInfo.CurrentUICulture);
    }

    /// <summary>Change la langue de l'interface — sans redémarrer, les cellules rafraîchissent.</summary>
    public static void Utiliser(CultureInfo culture)
    {
        Culture = culture;

        // Les chaînes produites côté code suivent la nouvelle culture par défaut.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // Only threads created after this call get these defaults; the current thread keeps its
        // own culture.
        CultureInfo.DefaultThreadCurrentCulture = culture;

        // Cells are refreshed before the event, so bound texts already show the new language when
        // handlers run.
        foreach (var cellule in Cellules.Values) cellule.Rafraichir();
        CultureChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Le texte de la clé dans la langue courante ; à défaut, la clé elle-même.
    /// </summary>
    public static string T(string cle)
    {
        string? texte = null;
        try
        {
            // Missing keys give null rather than an exception, and that null falls back to the key
            // itself.
            texte = Ressources.GetString(cle, Culture);
        }
        catch (MissingManifestResourceException)
        {
            // Pas de ressources du tout.
        }

        if (Journal is not null)
        {
            Journal.WriteLine("[loc] {0} {1} = {2}",
                Culture.Name.Length == 0 ? "neutre" : Culture.Name, cle,
                texte is null ? "(MANQUANTE)" : $"«{texte}»");
        }

        return texte ?? cle;
    }

    /// <summary>Le texte de la clé, formaté avec les arguments ; un format invalide rend le texte brut.</summary>
    public static string T(string cle, params object[] arguments)
    {
        var texte = T(cle);
        try
        {
            // Text with no placeholders is returned unchanged; bad braces give back the raw text.
            return string.Format(Culture, texte, arguments);
        }
        catch (FormatException)
        {
            return texte;
        }
    }

    /// <summary>
    /// Le texte au singulier (clé + ".one") ou au pluriel (clé + ".other") selon le compte,
    /// à défaut le texte de la clé seule, formaté avec le compte.
    /// </summary>
    public static string Pluriel(string cle, long compte)
    {
        // Only 1 counts as singular: 0 and -1 use ".other".
        var suffixe = compte == 1 ? ".one" : ".other";
        string? texte = null;
        try
        {
            texte = Ressources.GetString(cle + suffixe, Culture);
        }
        catch (MissingManifestResourceException)
        {
        }

        texte ??= T(cle);

        try
        {
            // The count is argument {0}, e.g. "{0} parties" with 3 gives "3 parties".
            return string.Format(Culture, texte, compte);
        }
        catch (FormatException)
        {
            return texte;
        }
    }

    /// <summary>
    /// Cells are never removed, so each distinct key asked for stays alive for the life of the
    /// process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, LocString> Cellules = new();

    /// <summary>
    /// La cellule partagée de cette clé : son texte suit <see cref="Culture"/> et elle
    /// notifie quand la langue change.
    /// </summary>
    public static LocString Cellule(string cle) =>
        Cellules.GetOrAdd(cle, static k => new LocString(k));
}
