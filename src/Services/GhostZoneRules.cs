using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallenex.Windows.Services;

/// <summary>Clés des zones fantômes : une zone par source servie.</summary>
public static class GhostZoneKeys
{
    public static string Study(string id) => "study:" + id;
    public static string Collection(string id) => "collection:" + id;
    public static string Folder(string id) => "folder:" + id;
    public static string Other(string label) => "src:" + label;

    /// <summary>Zones du corpus : livre, études, dossiers, collections et autres sources.</summary>
    public static bool IsCorpus(string zone)
        => zone == "book" || zone.StartsWith("study:", StringComparison.Ordinal)
           || zone.StartsWith("collection:", StringComparison.Ordinal)
           || zone.StartsWith("folder:", StringComparison.Ordinal)
           || zone.StartsWith("src:", StringComparison.Ordinal);

    /// <summary>Une ligne servie pour une source imposée prend la zone de cette source.</summary>
    public static string ZoneOfLine(string lineZone, string? sourceZone) => sourceZone ?? lineZone;
}

/// <summary>Règles pures des zones de lignes fantômes (revue, arbre, moteur, corpus).</summary>
public static class GhostZoneRules
{
    /// <summary>Zone suivie sans choix : l'arbre pour une étude, le moteur sinon.</summary>
    public static string ZoneParDefaut(bool etude) => etude ? "tree" : "engine";

    public static string? ZoneSuivie(string? zone, bool etude) => zone ?? ZoneParDefaut(etude);

    /// <summary>Première ligne de la zone suivie ; -1 si elle n'en a aucune.</summary>
    public static int ZoneStartIndex<T>(IReadOnlyList<T> lines, string? zone, Func<T, string> key, bool etude)
    {
        var suivie = ZoneSuivie(zone, etude);
        for (int i = 0; i < lines.Count; i++)
            if (key(lines[i]) == suivie) return i;
        return -1;
    }

    /// <summary>Ordre d'affichage des zones : revue, arbre, moteur, livre, puis le reste.</summary>
    public static int ZoneDisplayRank(string zone) => zone switch
    {
        "review" => 0,
        "tree" => 1,
        "engine" => 2,
        "book" => 3,
        _ => 4,
    };

    /// <summary>Rang de la zone voisine dans <paramref name="keys"/>, en boucle ; -1 sans zone.</summary>
    public static int NextZoneSlot(List<string> keys, string? zone, string? actuelle, int direction, bool etude)
    {
        if (keys.Count == 0) return -1;
        int at = keys.IndexOf(actuelle ?? ZoneSuivie(zone, etude) ?? "");
        if (at < 0) return direction >= 0 ? 0 : keys.Count - 1;
        return ((at + direction) % keys.Count + keys.Count) % keys.Count;
    }

    /// <summary>La zone préférée, de nouveau présente, reprend la place de la zone courante.</summary>
    public static bool ZonePreféréeReprendLaMain(List<string> presentes, string? preferee, string? zone)
        => preferee != null && preferee != zone && presentes.Contains(preferee);

    /// <summary>La ligne à reprendre dans la zone suivie : la courante si elle y est, sinon la première.</summary>
    public static int RestoredZoneIndex<T>(IReadOnlyList<T> lines, string? suivie, int courant, Func<T, string> key)
    {
        if (suivie is null) return courant;
        if (courant >= 0 && courant < lines.Count && key(lines[courant]) == suivie) return courant;
        for (int i = 0; i < lines.Count; i++)
            if (key(lines[i]) == suivie) return i;
        return courant;
    }

    /// <summary>Ligne moteur survolée suivante, en boucle ; null sans ligne.</summary>
    public static int? HoveredLineCursor(int? survolee, int total, int direction)
    {
        if (total <= 0) return null;
        if (survolee is not int h) return direction >= 0 ? 0 : total - 1;
        return ((h + direction) % total + total) % total;
    }

    /// <summary>L'arbre sert des suites quand la position en a et qu'on n'explore pas.</summary>
    public static bool TreeZoneApplies(int suites, bool exploring) => suites > 0 && !exploring;

    /// <summary>Rang d'une ligne parmi les lignes d'arbre ; -1 hors de ces lignes.</summary>
    public static int TreeChoiceRank<T>(IReadOnlyList<T> lines, int index, Func<T, bool> isTree)
    {
        if (index < 0 || index >= lines.Count || !isTree(lines[index])) return -1;
        int rank = 0;
        for (int i = 0; i < index; i++)
            if (isTree(lines[i])) rank++;
        return rank;
    }

    /// <summary>Index unifié de la ligne d'arbre de rang <paramref name="rank"/> ; -1 sans elle.</summary>
    public static int UnifiedIndexForTreeChoiceRank<T>(IReadOnlyList<T> lines, int rank, Func<T, bool> isTree)
    {
        for (int i = 0, r = 0; i < lines.Count; i++)
            if (isTree(lines[i]) && r++ == rank) return i;
        return -1;
    }

    /// <summary>1 quand la revue tient la première ligne, 0 sinon.</summary>
    public static int ReviewOffset<T>(IReadOnlyList<T> lines, Func<T, bool> isReview)
        => lines.Count > 0 && isReview(lines[0]) ? 1 : 0;

    /// <summary>Les suites réelles : les coups éphémères de l'exploration n'en sont pas.</summary>
    public static IReadOnlyList<T> RealSuites<T>(IReadOnlyList<T> suites, Func<T, bool> ephemere)
        => suites.Where(s => !ephemere(s)).ToList();

    /// <summary>La section des suites n'apparaît qu'avec un vrai choix.</summary>
    public static bool SuitesSectionVisible(int count) => count > 1;

    /// <summary>Les rangées ne se construisent que visibles et dépliées.</summary>
    public static bool SuitesRowsBuilt(int count, bool collapsed) => SuitesSectionVisible(count) && !collapsed;
}
