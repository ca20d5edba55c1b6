using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Catalogue des tags, partagé par tout ce qui en manipule, et enregistré dans un seul
/// fichier que toutes les vues lisent.
/// </summary>
public sealed class TagStore
{
    private readonly object _gate = new();
    private readonly object _saveGate = new();
    private readonly string _path;
    private readonly List<TagRecord> _tags = new();
    private readonly Dictionary<Guid, TagRecord> _byId = new();

    public event Action Changed;
    public event Action<string> SaveFailed;

    public TagStore(string filePath = null)
    {
        _path = filePath ?? LibraryPaths.TagsFile;
        LibraryPaths.EnsureDirectory(Path.GetDirectoryName(_path));
        Load();
    }

    /// <summary>Chemin du fichier du catalogue.</summary>
    public string FilePath => _path;

    public IReadOnlyList<TagRecord> All
    {
        // Returns a copy, so callers can enumerate while other threads change the catalogue.
        get { lock (_gate) return _tags.ToList(); }
    }

    /// <summary>
    /// Le tag de cet identifiant.
    /// </summary>
    /// <remarks>
    /// Un identifiant disparu ne donne rien ici, jamais un TagRecord creux.
    /// </remarks>
    public TagRecord? Get(Guid id)
    {
        lock (_gate) return _byId.GetValueOrDefault(id);
    }

    /// <summary>
    /// Les tags de ces identifiants ; les identifiants inconnus sont ignorés.
    /// </summary>
    public IReadOnlyList<TagRecord> Resolve(IEnumerable<Guid> ids)
    {
        lock (_gate)
            return ids.Select(id => _byId.GetValueOrDefault(id)).Where(t => t != null).Select(t => t!).ToList();
    }

    /// <summary>
    /// Ajoute un tag, ou renvoie celui qui porte déjà ce nom (casse ignorée).
    /// </summary>
    public TagRecord Add(string name, TagColorKey? color = null)
    {
        var trimmed = name?.Trim() ?? "";
        // Blank names are never stored: an unsaved record with an empty name comes back and
        // Changed is not raised.
        if (trimmed.Length == 0) return new TagRecord { Name = "" };

        TagRecord record;
        lock (_gate)
        {
            // The duplicate check and the insert share one lock, so two concurrent adds of the
            // same name cannot both insert.
            var existing = _tags.FirstOrDefault(t =>
                string.Equals(t.Name, trimmed, StringComparison.CurrentCultureIgnoreCase));
            if (existing != null) return existing;

            record = new TagRecord { Name = trimmed, ColorId = TagRecord.ColorIdFor(color) };
            _tags.Add(record);
            _byId[record.Id] = record;
        }

        // Save and Changed run outside the lock, so subscribers can call back into the store
        // without blocking on it.
        Save();
        Changed?.Invoke();
        return record;
    }

    /// <summary>
    /// Change la couleur d un tag ; faux si l identifiant est inconnu.
    /// </summary>
    public bool SetColor(Guid id, TagColorKey? color)
    {
        lock (_gate)
        {
            var record = _byId.GetValueOrDefault(id);
            if (record == null) return false;
            record.ColorId = TagRecord.ColorIdFor(color);
        }

        Save();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Renomme un tag ; son identifiant reste le même.</summary>
    public bool Rename(Guid id, string newName)
    {
        var trimmed = newName?.Trim() ?? "";
        if (trimmed.Length == 0) return false;

        lock (_gate)
        {
            var record = _byId.GetValueOrDefault(id);
            if (record == null) return false;
            record.Name = trimmed;
        }

        Save();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Retire un tag du catalogue.
    /// </summary>
    /// <remarks>
    /// Les magasins doivent purger le tag AVANT qu il soit retiré du catalogue.
    /// </remarks>
    public bool Delete(Guid id)
    {
        bool removed;
        lock (_gate)
        {
            removed = _tags.RemoveAll(t => t.Id == id) > 0;
            // _byId is kept in step with _tags every time either list changes.
            _byId.Remove(id);
        }

        // An unknown id neither writes the file nor raises Changed.
        if (!removed) return false;

        Save();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Recharge le catalogue depuis le disque et prévient les abonnés.
    /// </summary>
    public void Reload()
    {
        Load();
        Changed?.Invoke();
    }

    private void Load()
    {
        var loaded = LibraryJson.ReadOrDefault<List<TagRecord>>(_path, LibraryJson.Pretty);
        // A missing or unreadable file keeps the current contents rather than emptying the
        // catalogue.
        if (loaded == null) return;

        lock (_gate)
        {
            _tags.Clear();
            _tags.AddRange(loaded);
            _byId.Clear();
            foreach (var t in _tags) _byId[t.Id] = t;
        }
    }

    private void Save()
    {
        lock (_saveGate)
        {
            List<TagRecord> snapshot;
            lock (_gate) snapshot = _tags.ToList();

            try
            {
                LibraryJson.WriteAtomic(_path, snapshot, LibraryJson.Pretty);
            }
            catch (Exception ex)
            {
                // A write failure is reported, not thrown; the in-memory change is kept even though it
                // was not saved.
                SaveFailed?.Invoke("Tags NON enregistrés : " + ex.Message);
            }
        }
    }
}
