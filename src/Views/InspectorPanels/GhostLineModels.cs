using System.Collections.Generic;
using Avalonia.Media;

namespace Dallenex.Windows.Views.InspectorPanels;

/// <summary>Une ligne fantôme donnée au panneau : coups affichés, coups bruts, score et badge.</summary>
public sealed class GhostLineItem
{
    public IReadOnlyList<string> Moves { get; init; } = [];
    public IReadOnlyList<string> RawMoves { get; init; } = [];
    public string? Score { get; init; }
    public IBrush? ScoreBrush { get; init; }
    public string? Badge { get; init; }
    public string? BadgeIcon { get; init; }
}

/// <summary>Une rangée du panneau fantôme.</summary>
public sealed class GhostLineRow
{
    public int Index { get; init; }
    public string Number { get; init; } = "";
    public IBrush? NumberBrush { get; init; }
    public string? Score { get; init; }
    public IBrush? ScoreBrush { get; init; }
    public string? Badge { get; init; }
    public string? BadgeIcon { get; init; }
    public List<GhostMoveToken> Moves { get; init; } = [];
    public IReadOnlyList<string> RawMoves { get; init; } = [];
    public bool IsActive { get; init; }
    public bool HasScore => !string.IsNullOrEmpty(Score);
    public bool HasBadge => !string.IsNullOrEmpty(Badge);
    public bool HasBadgeIcon => !string.IsNullOrEmpty(BadgeIcon);
}

/// <summary>Un coup d'une rangée fantôme.</summary>
public sealed class GhostMoveToken
{
    public string Text { get; init; } = "";
    public int LineIndex { get; init; }
    public int StepIndex { get; init; }
    public bool IsStep { get; init; }
    public bool IsActiveLine { get; init; }
    public IReadOnlyList<string> RawMoves { get; init; } = [];
}

/// <summary>Un dossier (avec ses enfants) ou une étude (avec son chemin) du menu des études.</summary>
public sealed class StudyMenuNode
{
    public string? Id { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyList<StudyMenuNode> Children { get; init; } = [];
}
