/*
 * Every on-disk location of the application is derived from one root folder, worked out again on
 * each access. A non-null RootOverride wins first, then a non-empty value from Banc.Variable, and
 * otherwise Dallenex under the roaming application data folder. Every other property here is
 * computed from Root on each read, so setting or clearing RootOverride redirects all of them at
 * once. Only EnsureDirectory touches the disk.
 */
using System;
using System.IO;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Dossier de données de l'application : variable DALLENEX_DATA_DIR lue par <see cref="Banc"/>,
/// sinon %APPDATA%\Dallenex.
/// </summary>
public static class LibraryPaths
{
    /// <summary>Sert aux tests : chemin provisoire unique, remettre à null au teardown.</summary>
    public static string RootOverride { get; set; }

    /// <summary>
    /// A null RootOverride falls through to the variable, and both a null and an empty variable
    /// value fall through to the default folder.
    /// </summary>
    public static string Root => RootOverride ?? (Banc.Variable("DALLENEX_DATA_DIR") is { Length: > 0 } dataDir
        ? dataDir
        : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Dallenex"));

    public static string LibraryDir => Path.Combine(Root, "Library");
    public static string StudiesDir => Path.Combine(Root, "Studies");
    public static string ExercisesDir => Path.Combine(Root, "Exercices");
    /// <summary>
    /// Snapshots sit inside StudiesDir, so they follow any change of root.
    /// </summary>
    public static string SnapshotsRoot => Path.Combine(StudiesDir, ".snapshots");

    /// <summary>Dossier du cache d'analyses.</summary>
    public static string AnalysisCacheDir => Path.Combine(Root, "AnalysisCache");

    public static string FoldersFile => Path.Combine(LibraryDir, "folders.json");
    public static string LegacyCollectionsFile => Path.Combine(LibraryDir, "collections.json");
    public static string GamesFile => Path.Combine(LibraryDir, "games.json");
    public static string GamesBackupFile => Path.Combine(LibraryDir, "games.json.bak");
    public static string PositionIndexFile => Path.Combine(LibraryDir, "index.json");
    public static string SmartFoldersFile => Path.Combine(LibraryDir, "smartFolders.json");
    public static string DateBackfillAttemptedFile => Path.Combine(LibraryDir, "dateBackfillAttempted.json");

    public static string StudiesIndexFile => Path.Combine(StudiesDir, "studies-index.json");
    public static string StudyFoldersFile => Path.Combine(StudiesDir, "study-folders.json");
    public static string StudiesMetaFile => Path.Combine(StudiesDir, "studies-meta.json");
    public static string TagsFile => Path.Combine(Root, "tags.json");
    public static string AnalysisIndexFile => Path.Combine(Root, "analysisIndex.json");

    /// <summary>
    /// Marqueur de version du cache d'analyses.
    /// </summary>
    public static string AnalysisCacheVersionMarker => Path.Combine(AnalysisCacheDir, ".version");

    public static void EnsureDirectory(string path)
    {
        // Null or empty is skipped because Path.GetDirectoryName, used by the JSON writers, can
        // return either. Directory.CreateDirectory does nothing when the folder already exists.
        if (!string.IsNullOrEmpty(path)) Directory.CreateDirectory(path);
    }
}
