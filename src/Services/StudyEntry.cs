namespace Dallenex.Windows.Services;

/// <summary>
/// Modèle d'affichage d'une étude de la bibliothèque locale.
/// </summary>
public sealed class StudyEntry
{
    public required Guid Id { get; init; }
    public required string Title { get; set; }
    public required string FilePath { get; set; }
    public required DateTime ModifiedAt { get; set; }

    /// <summary>Dossier de la bibliothèque d'études (<see cref="StudyFolderRecord"/>), null à la racine.</summary>
    public Guid? FolderId { get; set; }

    /// <summary>Camp de travail associé à l'étude dans les dossiers d'entraînement.</summary>
    public StudySide? StudyColor { get; set; }

    /// <summary>Ordre manuel dans les dossiers d'entraînement.</summary>
    public int? SortIndex { get; set; }

    /// <summary>Identifiants de tags associés à l'étude.</summary>
    public HashSet<Guid> TagIds { get; set; } = new();

    /// <summary>
    /// Equality is by Id only, so two entries with different titles or paths but the same Id are
    /// treated as equal in sets and lists.
    /// </summary>
    public override bool Equals(object? obj) => obj is StudyEntry e && e.Id == Id;
    public override int GetHashCode() => Id.GetHashCode();
}
