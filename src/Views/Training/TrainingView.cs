/*
 * Renders a training session from a TrainingState snapshot and reports user actions through
 * events. SetState stores the new state and calls Apply. Apply toggles the colour-picker, running
 * and summary panels by phase, then fills each section in turn. The fields whose names start with
 * review hold what the review is showing: the step, the track, its starting FEN and the engine
 * candidate being replayed. They decide which moves ResumePathSans returns. The feedback overlay
 * fades through an opacity transition, and a one-shot timer then hides it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Training;

/// <summary>
/// Vue de l'entraînement des lignes.
/// </summary>
public partial class TrainingView : UserControl
{
    /// <summary>Nombre de coups montrés.</summary>
    private const int CoupsMontres = 12;

    /// <summary>
    /// Once started, this timer fires once: its handler stops it and hides the overlay. Its 240 ms
    /// interval is a little longer than the 220 ms opacity fade.
    /// </summary>
    private readonly DispatcherTimer _feedbackHide;

    /// <summary>
    /// Starts as a default state so the constructor's first Apply has something to render; SetState
    /// never leaves it null.
    /// </summary>
    private TrainingState _state = new();

    private bool _showTree;

    /// <summary>Étape affichée par la revue (null hors revue).</summary>
    private int? _reviewStep;

    /// <summary>Tracé affiché par la revue.</summary>
    private IReadOnlyList<TrainingReviewStep>? _reviewTrack;

    /// <summary>Position FEN de départ du tracé ci-dessus.</summary>
    private string? _reviewTrackStartFen;

    /// <summary>Rang du candidat du moteur rejoué par la revue (null sinon).</summary>
    private int? _reviewEngineRank;

    private string? _signatureCoupsJoues;

    private readonly List<TrainingReviewStep> _essais = [];

    private string? _signatureMoteur;

    /// <summary>Déclenché quand l'utilisateur demande un indice.</summary>
    public event Action? HintRequested;

    /// <summary>Déclenché quand l'utilisateur demande à réessayer.</summary>
    public event Action? RetryRequested;

    /// <summary>Déclenché quand l'utilisateur passe à la suite.</summary>
    public event Action? NextRequested;

    /// <summary>Demande d'afficher une position de la revue.</summary>
    public event Action<string, string, string>? ReviewPositionRequested;

    /// <summary>Déclenché quand l'utilisateur ferme la revue pour revenir au résultat.</summary>
    public event Action? ReviewClosed;

    /// <summary>
    ///     SAN du chemin de la ligne revue, jusqu'à l'étape affichée par la revue.
    /// </summary>
    public IReadOnlyList<string> ResumePathSans
    {
        get
        {
            // An empty review line gives an empty list whatever the review fields hold.
            var line = _state.ReviewLine;
            if (line.Count == 0)
                return Array.Empty<string>();
            // A step limits the count only when no engine candidate is being replayed. Example:
            // with a 5-move line and _reviewStep 2, the first 2 SANs are returned; with a rank set
            // or no step, all 5 are.
            var count = _reviewStep is int step && _reviewEngineRank is null ? step : line.Count;
            return line.Take(count).Select(p => p.San).ToList();
        }
    }

    /// <summary>
    /// Passes straight through to BoardHost, so the caller supplies and owns the board control.
    /// </summary>
    public object? Board
    {
        get { return BoardHost.Content; }
        set { BoardHost.Content = value; }
    }

    /// <summary>Moteur de la séance.</summary>
    public CoreClient? MoteurDeSeance { get; internal set; }

    /// <summary>Nombre d'états appliqués par <see cref="SetState"/>.</summary>
    public int NombreApplications { get; private set; }

    /// <summary>État actuellement affiché.</summary>
    public TrainingState State => _state;

    public TrainingView()
    {
        InitializeComponent();
        // Changes to the overlay's opacity animate over 220 ms with a cubic ease-out instead of
        // switching at once.
        FeedbackOverlay.Transitions =
        [
            new DoubleTransition
            {
                Property = OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(220),
                Easing = new CubicEaseOut()
            }
        ];
        _feedbackHide = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(240) };
        _feedbackHide.Tick += (_, _) =>
        {
            _feedbackHide.Stop();
            FeedbackOverlay.IsVisible = false;
        };
        // Any press on the overlay asks to dismiss it. Marking the event handled stops it from
        // bubbling to parent controls.
        FeedbackOverlay.PointerPressed += (_, e) =>
        {
            FeedbackDismissRequested?.Invoke();
            e.Handled = true;
        };
        // Whenever the board area's bounds change, the board frame is resized so it stays square.
        BoardArea.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
                ResizeBoardFrame();
        };
        // Renders the default state once at construction; this call does not go through SetState,
        // so NombreApplications stays 0.
        Apply(_state);
    }

    private void ResizeBoardFrame()
    {
        var bounds = BoardArea.Bounds;
        // The side is the smaller dimension, floored at 0. Example: an 800×600 area gives a
        // 600×600 frame.
        var side = Math.Max(0d, Math.Min(bounds.Width, bounds.Height));
        BoardFrame.Width = side;
        BoardFrame.Height = side;
    }

    public void SetState(TrainingState state)
    {
        NombreApplications++;
        // A null state is replaced with a fresh default state, so later reads of _state can skip
        // null checks.
        _state = state ?? new TrainingState();
        Apply(_state);
    }

    private void Apply(TrainingState s)
    {
        HeaderSubtitle.Text = s.HeaderSubtitle;
        var running = s.Phase == TrainingPhase.Running;
        ProgressBadge.IsVisible = running;
        BadgeLines.Text = Loc.T("Entrainement.LigneSurTotal", s.LinesCompleted + 1, s.TotalLines);
        BadgeCards.Text = $"{s.CardsCorrect}/{s.CardsSeen}";
        // Outside the running phase, the board stays visible but is dimmed to 30%.
        BoardHost.Opacity = running ? 1d : 0.3;
        ColorPickerPanel.IsVisible = s.Phase == TrainingPhase.ColorPicker;
        RunningPanel.IsVisible = running;
        SummaryPanel.IsVisible = s.Phase == TrainingPhase.Summary;
        ApplyColorPicker(s);
        ApplyRunning(s);
        ApplySummary(s);
        ApplyLineVerdict(s);
        ApplyFeedback(s.Feedback);
        ApplyTransition(s.LineTransition);
        ApplyEngine(s);
    }

    private void ApplyColorPicker(TrainingState s)
    {
        ExerciseIntro.IsVisible = s.IsExerciseSession;
        FolderIntro.IsVisible = !s.IsExerciseSession && s.IsFolderDrill;
        ColorIntro.IsVisible = !s.IsExerciseSession && !s.IsFolderDrill;
        ScopePanel.IsVisible = !s.IsExerciseSession;
        NoAnalysisNotice.IsVisible = !s.IsExerciseSession && !s.HasTreeAnalysis;
        // Exercise sessions have no colour or scope choice, so they return before those controls
        // are filled.
        if (s.IsExerciseSession)
        {
            ApplyScopeExplanationSafe();
            return;
        }
        ColorLine.Text = ChosenColor == TrainedSide.White
            ? Loc.T("Entrainement.TuJouesBlancs")
            : Loc.T("Entrainement.TuJouesNoirs");
        ColorDot.Fill = ChosenColor == TrainedSide.White ? Brushes.White : Brushes.Black;
        // Without tree analysis, the scope choices and the unsound-lines option are shown but
        // disabled.
        ScopePanel.IsEnabled = s.HasTreeAnalysis;
        IncludeUnsoundCheck.IsEnabled = s.HasTreeAnalysis;
        ApplyScopeExplanation();
    }

    private void ApplyScopeExplanationSafe()
    {
    }

    private void ApplyScopeExplanation()
    {
        // Only "repertoire" and "punishments" get their own text. Any other Scope value, including
        // null, shows the "everything" explanation.
        ScopeExplanation.Text = Scope switch
        {
            "repertoire" => Loc.T("Entrainement.PorteeTheorie"),
            "punishments" => Loc.T("Entrainement.PorteePunitions"),
            _ => Loc.T("Entrainement.PorteeTout")
        };
    }

    private void ApplyRunning(TrainingState s)
    {
        // The source card appears only for folder drills that carry a source.
        var source = s.IsFolderDrill ? s.Source : null;
        SourceCard.IsVisible = source is not null;
        if (source is not null)
        {
            SourceTitle.Text = source.Title;
            SourceColor.Text = source.TrainedColor == TrainedSide.White ? "Blancs" : "Noirs";
            SourceFile.IsVisible = !string.IsNullOrEmpty(source.FileName);
            SourceFile.Text = source.FileName ?? "";
            ToolTip.SetTip(SourceFile, source.FileName);
        }
        var theme = s.IsExerciseSession ? s.Theme : null;
        ThemeChip.IsVisible = !string.IsNullOrEmpty(theme);
        ThemeChipText.Text = theme ?? "";
        var userToMove = s.Step == TrainingStep.UserToMove;
        PromptGlyph.Text = userToMove ? "▸" : "…";
        // The "aVous" style class is on only while the user is to move, so the glyph's style
        // follows the prompt.
        PromptGlyph.Classes.Set("aVous", userToMove);
        PromptText.Text = s.Step switch
        {
            TrainingStep.OpponentToMove => s.IsReplay
                ? Loc.T("Entrainement.DejaSuOnPasse")
                : Loc.T("Entrainement.CoupAdverse"),
            TrainingStep.UserToMove => s.ActiveColor == TrainedSide.White
                ? Loc.T("Entrainement.ToiJouerBlancs")
                : Loc.T("Entrainement.ToiJouerNoirs"),
            TrainingStep.LineCompleted => Loc.T("Entrainement.LigneTerminee"),
            _ => Loc.T("Entrainement.Termine")
        };
        // The label grows with HintLevel: 0 shows the first hint, 1 or 2 the second, and 3 or more
        // offers to reveal the move.
        HintButton.Content = s.HintLevel switch
        {
            0 => "Indice",
            1 or 2 => Loc.T("Entrainement.Indice2"),
            _ => Loc.T("Entrainement.Reveler")
        };
        // Hints can be asked for only on the user's turn.
        HintButton.IsEnabled = userToMove;
        RowLines.Text = $"{s.LinesCompleted + 1} / {s.TotalLines}";
        RowCorrect.Text = $"{s.CardsCorrect} / {s.CardsSeen}";
        // The cast cuts off the fraction, so 87.9 shows as 87 %.
        RowAccuracy.Text = $"{(int)s.Accuracy} %";
        ApplyTree(s);
    }

    /// <summary>Côté retenu pour la séance (choisi sur l'écran de choix du camp).</summary>
    public TrainedSide ChosenColor { get; private set; }

    /// <summary>Déclenché quand l'utilisateur clique « Commencer » sur l'écran du camp.</summary>
    public event Action<TrainedSide>? StartRequested;

    /// <summary>Déclenché quand l'utilisateur choisit une ligne du moteur.</summary>
    public event Action<int>? EngineLineChosen;

    /// <summary>Déclenché quand l'utilisateur clique « Stop » du panneau d'analyse.</summary>
    public event Action? StopRequested;

    /// <summary>Déclenché quand l'utilisateur ferme le retour affiché après un essai.</summary>
    public event Action? FeedbackDismissRequested;

}
