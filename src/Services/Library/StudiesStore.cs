using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Magasin des études (ou des exercices) : un fichier PGN par étude dans un dossier, plus trois
/// index JSON à côté — rangement (dossier, ordre, tags), arbre des dossiers, métadonnées.
/// </summary>
public sealed class StudiesStore
{
    private readonly object _gate = new();
    private readonly string _dir, _indexPath, _foldersPath, _metaPath, _snapDir;
    private readonly JsonSerializerOptions _json;
    private List<StudyEntry> _entries = new();
    private List<StudyFolderRecord> _folders = new();
    private Dictionary<Guid, StudyIndexEntryRecord> _index = new();
    private Dictionary<Guid, StudyMetaRecord> _meta = new();

    public event Action? Changed;
    public event Action<string>? SaveFailed;

    /// <param name="directory">Dossier des fichiers ; null = <see cref="LibraryPaths.StudiesDir"/>.</param>
    public StudiesStore(string? directory = null)
    {
        _dir = directory ?? LibraryPaths.StudiesDir;
        _indexPath = Path.Combine(_dir, Path.GetFileName(LibraryPaths.StudiesIndexFile));
        _foldersPath = Path.Combine(_dir, Path.GetFileName(LibraryPaths.StudyFoldersFile));
        _metaPath = Path.Combine(_dir, Path.GetFileName(LibraryPaths.StudiesMetaFile));
        _snapDir = Path.Combine(_dir, Path.GetFileName(LibraryPaths.SnapshotsRoot));
        _json = new JsonSerializerOptions(LibraryJson.Pretty)
        {
            Converters = { new GuidKeyedDictionaryConverter<StudyIndexEntryRecord>(), new GuidKeyedDictionaryConverter<StudyMetaRecord>() }
        };
        Load();
    }

    public IReadOnlyList<StudyEntry> Entries { get { lock (_gate) return _entries.ToList(); } }

    public IReadOnlyList<StudyFolderRecord> Folders { get { lock (_gate) return _folders.ToList(); } }

    // ----- lecture -----

    /// <summary>Relit le dossier et les index, puis prévient les abonnés.</summary>
    public void Reload()
    {
        Load();
        Changed?.Invoke();
    }

    private void Load()
    {
        LibraryPaths.EnsureDirectory(_dir);
        var index = LibraryJson.ReadOrDefault<Dictionary<Guid, StudyIndexEntryRecord>>(_indexPath, _json) ?? new();
        var folders = LibraryJson.ReadOrDefault<List<StudyFolderRecord>>(_foldersPath, _json) ?? new();
        var meta = LibraryJson.ReadOrDefault<Dictionary<Guid, StudyMetaRecord>>(_metaPath, _json) ?? new();
        var entries = new List<StudyEntry>();
        foreach (var path in Directory.EnumerateFiles(_dir, "*.pgn"))
        {
            try { entries.Add(Lire(path, index)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        lock (_gate)
        {
            _index = index;
            _folders = folders;
            _meta = meta;
            _entries = entries;
        }
    }

    private static StudyEntry Lire(string path, Dictionary<Guid, StudyIndexEntryRecord> index, string? titre = null)
    {
        // Seul le bloc d'en-tête est lu : les balises s'arrêtent au premier texte de coups.
        var tete = new StringBuilder();
        foreach (var ligne in File.ReadLines(path).Take(200))
        {
            var t = ligne.Trim();
            if (t.Length > 0 && !t.StartsWith('[')) break;
            tete.Append(ligne).Append('\n');
        }
        var tags = PgnSplitter.ReadTags(tete.ToString());
        var id = IdOf(path);
        index.TryGetValue(id, out var rangement);
        var evenement = tags.GetValueOrDefault("Event");
        return new StudyEntry
        {
            Id = id,
            Title = !string.IsNullOrWhiteSpace(titre) ? titre
                : !string.IsNullOrWhiteSpace(evenement) && evenement != "?" ? evenement
                : Path.GetFileNameWithoutExtension(path),
            FilePath = path,
            ModifiedAt = File.GetLastWriteTime(path),
            FolderId = rangement?.FolderId,
            SortIndex = rangement?.SortIndex,
            TagIds = rangement?.TagIds.ToHashSet() ?? new(),
            StudyColor = tags.GetValueOrDefault("StudyColor") switch
            {
                "White" => StudySide.White,
                "Black" => StudySide.Black,
                _ => null
            },
        };
    }

    /// <summary>Identifiant stable d'une étude, tiré du nom de son fichier (casse ignorée).</summary>
    private static Guid IdOf(string path)
        => new(MD5.HashData(Encoding.UTF8.GetBytes(Path.GetFileName(path).ToLowerInvariant())));

    // ----- aides statiques -----

    /// <summary>Valeur d'une balise de l'en-tête PGN, ou null si elle manque.</summary>
    public static string? ExtractHeaderTag(string? pgn, string tag)
        => string.IsNullOrEmpty(pgn) ? null : PgnSplitter.ReadTags(pgn).GetValueOrDefault(tag);

    /// <summary>Nom de fichier sûr (Windows compris) tiré d'un titre.</summary>
    public static string SanitizeFileName(string name)
    {
        var sb = new StringBuilder();
        foreach (var c in name ?? "")
            sb.Append(c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c);
        var s = sb.ToString().Trim().TrimEnd('.');
        if (s.Length > 100) s = s[..100].TrimEnd();
        return s.Length == 0 ? "Sans titre" : s;
    }

    // ----- études -----

    /// <summary>Écrit une nouvelle étude (nom tiré du titre, rendu unique) et renvoie son chemin.</summary>
    public string Save(string pgn, string title, Guid? folderId = null)
    {
        LibraryPaths.EnsureDirectory(_dir);
        var nom = SanitizeFileName(title);
        var path = Path.Combine(_dir, nom + ".pgn");
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(_dir, $"{nom} ({n}).pgn");
        LibraryJson.WriteAtomic(path, pgn ?? "");
        lock (_gate)
        {
            if (folderId is { } f) Rangement(IdOf(path)).FolderId = f;
            _entries.Add(Lire(path, _index, title));
        }
        if (folderId != null) SaveIndex();
        Changed?.Invoke();
        return path;
    }

    /// <summary>Réécrit le PGN d'une étude sous un nouveau titre ; le fichier garde son nom.</summary>
    public void Rename(StudyEntry entry, string title, string pgn)
    {
        try { LibraryJson.WriteAtomic(entry.FilePath, pgn); }
        catch (Exception ex) { SaveFailed?.Invoke("Étude NON renommée : " + ex.Message); return; }
        lock (_gate)
        {
            foreach (var e in _entries.Where(e => e.Id == entry.Id).Append(entry))
            {
                e.Title = title;
                e.ModifiedAt = File.GetLastWriteTime(entry.FilePath);
            }
        }
        Changed?.Invoke();
    }

    /// <summary>Supprime le fichier d'une étude ; faux si rien n'a pu être supprimé.</summary>
    public bool Delete(StudyEntry? entry)
    {
        if (entry is null) return false;
        try { File.Delete(entry.FilePath); }
        catch (Exception) { return false; }
        lock (_gate)
        {
            _entries.RemoveAll(e => e.Id == entry.Id);
            _index.Remove(entry.Id);
            _meta.Remove(entry.Id);
        }
        SaveIndex();
        SaveMeta();
        Changed?.Invoke();
        return true;
    }

    public void SetFolderId(Guid id, Guid? folderId)
    {
        lock (_gate)
        {
            Rangement(id).FolderId = folderId;
            foreach (var e in _entries.Where(e => e.Id == id)) e.FolderId = folderId;
        }
        SaveIndex();
        Changed?.Invoke();
    }

    /// <summary>Ordre manuel : chaque étude prend son rang dans la liste.</summary>
    public void SetManualOrder(IReadOnlyList<Guid> ids)
    {
        lock (_gate)
        {
            for (int i = 0; i < ids.Count; i++)
            {
                Rangement(ids[i]).SortIndex = i;
                foreach (var e in _entries.Where(e => e.Id == ids[i])) e.SortIndex = i;
            }
        }
        SaveIndex();
        Changed?.Invoke();
    }

    /// <summary>Retire un tag de toutes les études ; renvoie le nombre d'études touchées.</summary>
    public int PurgeTag(Guid tagId)
    {
        int n = 0;
        lock (_gate)
        {
            foreach (var r in _index.Values) if (r.TagIds.RemoveAll(t => t == tagId) > 0) n++;
            foreach (var e in _entries) e.TagIds.Remove(tagId);
        }
        if (n == 0) return 0;
        SaveIndex();
        Changed?.Invoke();
        return n;
    }

    /// <summary>Pose les tags d'une étude.</summary>
    internal void SetTagIds(Guid id, IEnumerable<Guid> tagIds)
    {
        lock (_gate)
        {
            Rangement(id).TagIds = tagIds.Distinct().ToList();
            foreach (var e in _entries.Where(e => e.Id == id)) e.TagIds = tagIds.ToHashSet();
        }
        SaveIndex();
    }

    public IReadOnlyList<StudyEntry> EntriesInFolderRecursive(Guid folderId)
    {
        var ids = FolderIdsIncludingDescendants(folderId);
        lock (_gate) return _entries.Where(e => e.FolderId is { } f && ids.Contains(f)).ToList();
    }

    // ----- métadonnées -----

    /// <summary>Métadonnées calculées, si elles sont plus récentes que le fichier.</summary>
    public StudyMetaRecord? CachedMeta(StudyEntry entry)
    {
        lock (_gate)
            return _meta.TryGetValue(entry.Id, out var m)
                && m.ComputedAt.ToUniversalTime() >= entry.ModifiedAt.ToUniversalTime() ? m : null;
    }

    public void StoreMeta(Guid id, StudyMetaRecord meta)
    {
        lock (_gate) _meta[id] = meta;
        SaveMeta();
    }

    // ----- dossiers -----

    public IReadOnlyList<StudyFolderRecord> ChildFolders(Guid? parentId)
    {
        lock (_gate)
            return _folders.Where(f => f.ParentId == parentId)
                .OrderBy(f => f.SortIndex ?? int.MaxValue)
                .ThenBy(f => f.Name, NaturalTitleComparer.Instance)
                .ToList();
    }

    public StudyFolderRecord CreateFolder(string name, Guid? parentId = null)
    {
        var f = new StudyFolderRecord { Name = name.Trim(), ParentId = parentId };
        lock (_gate) _folders.Add(f);
        SaveFolders();
        Changed?.Invoke();
        return f;
    }

    public void RenameFolder(Guid id, string name)
    {
        lock (_gate)
        {
            if (_folders.FirstOrDefault(f => f.Id == id) is not { } f) return;
            f.Name = name.Trim();
        }
        SaveFolders();
        Changed?.Invoke();
    }

    /// <summary>Supprime un dossier : ses études et sous-dossiers remontent dans son parent.</summary>
    public void DeleteFolder(Guid id)
    {
        lock (_gate)
        {
            if (_folders.FirstOrDefault(f => f.Id == id) is not { } dossier) return;
            _folders.Remove(dossier);
            foreach (var f in _folders.Where(f => f.ParentId == id)) f.ParentId = dossier.ParentId;
            foreach (var r in _index.Values.Where(r => r.FolderId == id)) r.FolderId = dossier.ParentId;
            foreach (var e in _entries.Where(e => e.FolderId == id)) e.FolderId = dossier.ParentId;
        }
        SaveFolders();
        SaveIndex();
        Changed?.Invoke();
    }

    /// <summary>Déplace un dossier ; refusé s'il irait sous lui-même ou un descendant.</summary>
    public void SetFolderParent(Guid id, Guid? parentId)
    {
        if (parentId is { } p && FolderIdsIncludingDescendants(id).Contains(p)) return;
        lock (_gate)
        {
            if (_folders.FirstOrDefault(f => f.Id == id) is not { } f) return;
            f.ParentId = parentId;
        }
        SaveFolders();
        Changed?.Invoke();
    }

    /// <summary>Ordre des dossiers : chacun prend son rang dans la liste.</summary>
    public void SetFolderOrder(IReadOnlyList<Guid> ids)
    {
        var rangs = ids.ToList();
        lock (_gate)
            foreach (var f in _folders)
                if (rangs.IndexOf(f.Id) is var i and >= 0) f.SortIndex = i;
        SaveFolders();
        Changed?.Invoke();
    }

    public HashSet<Guid> FolderIdsIncludingDescendants(Guid id)
    {
        var ids = new HashSet<Guid> { id };
        lock (_gate)
        {
            // Boucle jusqu'au point fixe : chaque passe ajoute les enfants des dossiers trouvés.
            for (bool ajout = true; ajout;)
            {
                ajout = false;
                foreach (var f in _folders)
                    if (f.ParentId is { } p && ids.Contains(p) && ids.Add(f.Id)) ajout = true;
            }
        }
        return ids;
    }

    /// <summary>Chemin complet d'un dossier, « Parent / Enfant » ; vide si inconnu.</summary>
    public string FolderPathName(Guid id) => string.Join(" / ", Ancetres(id, null) ?? new List<string>());

    /// <summary>
    /// Chemin « a/b » d'un dossier sous <paramref name="root"/> (<see cref="Guid.Empty"/> = la
    /// racine) ; null si c'est le dossier lui-même ou s'il n'est pas dessous.
    /// </summary>
    public string? FolderRelativePath(Guid folderId, Guid root)
    {
        var noms = Ancetres(folderId, root == Guid.Empty ? null : root);
        return noms is { Count: > 0 } ? string.Join("/", noms) : null;
    }

    // Noms de la racine (ou de sous `arret`, exclu) jusqu'au dossier ; null si `arret` n'est pas un ancêtre.
    private List<string>? Ancetres(Guid id, Guid? arret)
    {
        var noms = new List<string>();
        lock (_gate)
        {
            Guid? courant = id;
            var vus = new HashSet<Guid>();
            while (courant is { } c && c != arret && vus.Add(c))
            {
                if (_folders.FirstOrDefault(f => f.Id == c) is not { } f) break;
                noms.Insert(0, f.Name);
                courant = f.ParentId;
            }
            if (arret != null && courant != arret) return null;
        }
        return noms;
    }

    /// <summary>Trouve ou crée la chaîne de sous-dossiers sous <paramref name="parentId"/> ;
    /// renvoie le dernier, ou null sans segment.</summary>
    public Guid? EnsureFolderPath(IReadOnlyList<string> parts, Guid? parentId)
    {
        Guid? courant = parentId;
        bool cree = false;
        lock (_gate)
        {
            foreach (var part in parts.Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                var f = _folders.FirstOrDefault(x => x.ParentId == courant
                    && string.Equals(x.Name, part, StringComparison.CurrentCultureIgnoreCase));
                if (f == null)
                {
                    f = new StudyFolderRecord { Name = part, ParentId = courant };
                    _folders.Add(f);
                    cree = true;
                }
                courant = f.Id;
            }
        }
        if (cree) { SaveFolders(); Changed?.Invoke(); }
        return courant == parentId ? null : courant;
    }

    // ----- instantanés -----

    private string SnapDirOf(string studyPath) => Path.Combine(_snapDir, Path.GetFileNameWithoutExtension(studyPath));

    /// <summary>Copie datée du PGN d'une étude, avec son libellé et son nombre de coups.</summary>
    public void CreateSnapshot(string studyPath, string pgn, string? label, int moveCount)
    {
        var dir = SnapDirOf(studyPath);
        var id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
        LibraryJson.WriteAtomic(Path.Combine(dir, id + ".pgn"), pgn);
        LibraryJson.WriteAtomic(Path.Combine(dir, id + ".json"),
            new SnapshotMetaRecord { Label = label, MoveCount = moveCount }, LibraryJson.Pretty);
    }

    /// <summary>Instantanés d'une étude, du plus récent au plus ancien.</summary>
    public IReadOnlyList<StudySnapshot> ListSnapshots(string studyPath)
    {
        var dir = SnapDirOf(studyPath);
        if (!Directory.Exists(dir)) return Array.Empty<StudySnapshot>();
        return Directory.EnumerateFiles(dir, "*.pgn")
            .Select(f =>
            {
                var m = LibraryJson.ReadOrDefault<SnapshotMetaRecord>(Path.ChangeExtension(f, ".json"), LibraryJson.Pretty);
                return new StudySnapshot(Path.GetFileNameWithoutExtension(f), f,
                    (m?.CreatedAt ?? File.GetCreationTimeUtc(f)).ToLocalTime(), m?.Label ?? "", m?.MoveCount ?? 0);
            })
            .OrderByDescending(s => s.CreatedAt)
            .ToList();
    }

    // ----- écriture des index -----

    // Appelé sous le verrou.
    private StudyIndexEntryRecord Rangement(Guid id)
    {
        if (!_index.TryGetValue(id, out var r)) _index[id] = r = new StudyIndexEntryRecord();
        return r;
    }

    private void SaveIndex() { lock (_gate) Ecrire(_indexPath, _index.ToDictionary(p => p.Key, p => p.Value), "Rangement des études"); }
    private void SaveFolders() { lock (_gate) Ecrire(_foldersPath, _folders.ToList(), "Dossiers d'études"); }
    private void SaveMeta() { lock (_gate) Ecrire(_metaPath, _meta.ToDictionary(p => p.Key, p => p.Value), "Métadonnées d'études"); }

    private void Ecrire<T>(string path, T value, string quoi)
    {
        // Un échec est signalé, pas levé : le changement en mémoire reste.
        try { LibraryJson.WriteAtomic(path, value, _json); }
        catch (Exception ex) { SaveFailed?.Invoke(quoi + " NON enregistrés : " + ex.Message); }
    }
}
