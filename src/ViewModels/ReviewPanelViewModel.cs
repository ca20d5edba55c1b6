using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallenex.Windows.ViewModels;

/// <summary>Le panneau de revue d'un coup fautif : le meilleur coup, sa suite et la perte.</summary>
public sealed partial class ReviewPanelViewModel : ObservableObject
{
    [ObservableProperty] private bool _hasReview;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isBestMoveActive;
    [ObservableProperty] private string _bestMove = "";
    [ObservableProperty] private string _bestMoveScore = "";
    [ObservableProperty] private string _evaluationText = "";
    [ObservableProperty] private bool _hasEvaluation;
    [ObservableProperty] private string _depthText = "";
    [ObservableProperty] private bool _hasContinuation;

    public ObservableCollection<ReviewChipItem> Chips { get; } = new();

    /// <summary>Montre la revue ; <paramref name="step"/> est le pas actif (-1 : aucun).</summary>
    public void Show(string bestMove, string evalText, List<string> continuation,
        IReadOnlyList<string> line, double loss, int step, bool selected)
    {
        BestMove = bestMove;
        BestMoveScore = "−" + loss.ToString("0") + " %";
        EvaluationText = evalText;
        HasEvaluation = selected && evalText.Length > 0;
        DepthText = HasEvaluation ? "prof. 18" : "";
        IsSelected = selected;
        IsBestMoveActive = selected && step == 0;
        Chips.Clear();
        for (int i = 0; i < continuation.Count; i++)
            Chips.Add(new ReviewChipItem(continuation[i], i + 1, line.Take(i + 2).ToList()) { IsActive = selected && step == i + 1 });
        HasContinuation = Chips.Count > 0;
        HasReview = true;
    }

    public void Hide()
    {
        HasReview = false;
        Chips.Clear();
    }
}

/// <summary>Un coup de la suite : son pas et les coups qui y mènent.</summary>
public sealed partial class ReviewChipItem(string move, int step, IReadOnlyList<string> prefix) : ObservableObject
{
    public string Move { get; } = move;
    public int Step { get; } = step;
    public IReadOnlyList<string> Prefix { get; } = prefix;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isHovered;
}
