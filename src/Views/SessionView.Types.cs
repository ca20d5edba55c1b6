using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.ViewModels;
using Dallenex.Windows.Views.InspectorPanels;
using Dallenex.Windows.Views.MoveList;
using Dallenex.Windows.Views.Tabs;

namespace Dallenex.Windows.Views;

public partial class SessionView : UserControl
{
    /// <summary>
    /// One undo step restores the game text and the board position together; ActionName labels the
    /// step being undone.
    /// </summary>
    private readonly record struct UndoStep(string Pgn, string ActionName, string Fen);

    /// <summary>Source de ligne fantôme choisie par l'utilisateur (session MAIN) :
    /// <see cref="GhostKind.Engine"/> (MultiPV moteur), <see cref="GhostKind.Book"/> (une étude de EtudesRoot)
    /// ou <see cref="GhostKind.Chapter"/> (un répertoire d'EtudesRoot, <see cref="Key"/> = ChapterId).</summary>
    internal sealed record GhostSourceSel(GhostKind Kind, string Key, string Label)
    {
        /// <summary>
        /// Engine and Book carry an empty Key because only a chapter selection needs an identifier.
        /// </summary>
        public static readonly GhostSourceSel Engine = new(GhostKind.Engine, "", "Moteur");
        public static readonly GhostSourceSel Book = new(GhostKind.Book, "", "Livre");
    }

    /// <summary>Une ligne de réponse du fantôme, avec le badge virgule/collé (soft line) de la
    /// TSPV/TMPV : <paramref name="Badge"/> (« collé » / « virgule · N ») et son glyphe
    /// (<paramref name="BadgeIcon"/>). Vide s'il n'y a rien à signaler (ligne unique).
    /// <paramref name="IsReview"/> : ligne issue de l'arbre de révision (composition d'une branche) —
    /// démarrée en main (le bouton démarrer ne fait que la repasser en branche) et menu clic-droit.
    /// <paramref name="IsEngine"/> : solution moteur (meilleur poteau, pas une transposition) — non
    /// démarrable, suppression/renommage impossibles.</summary>
    internal readonly record struct GhostTabLine(
        IReadOnlyList<string> Moves, string Badge, string? BadgeIcon, bool IsReview,
        bool IsEngine = false, bool IsTree = false, string? ZoneKey = null);

    private sealed class ChildLineWaiter
    {
        /// <summary>
        /// An engine line is meant to complete the waiter only when its moves appear in this set of
        /// SAN moves legal in the waited position.
        /// </summary>
        public required HashSet<string> LegalSans { get; init; }

        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code off the thread that completes the
        /// source, so whoever delivers an engine line does not run the waiter's continuation inline
        /// while still inside its own handler.
        /// </summary>
        public TaskCompletionSource<EngineLineRaw> Source { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
