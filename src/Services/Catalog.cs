namespace Dallenex.Windows.Services;

/// <summary>An item of a pack, ready to be written with its target and tags.</summary>
public sealed record PackReadyItem(
    string ItemId, string Kind, string Title, string Action,
    string Pgn, string SuggestedFilename, string FolderPath,
    IReadOnlyList<(string, string)> Tags,
    string Target, string LocalPath, string StudyColor);

/// <summary>A sujet drafted for a pack, before the pack is built.</summary>
public sealed record PackDraft(
    string Kind, string Title, string Pgn, string FolderPath,
    IReadOnlyList<string> TagNames, string StudyColor, int? SortIndex);

/// <summary>A built pack: its JSON and how many sujets each track holds.</summary>
public sealed record PackBuilt(
    string Json, string PackId, int Version,
    int Studies, int Exercises, int Games);
