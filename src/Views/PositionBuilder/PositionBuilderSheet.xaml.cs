using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.PositionBuilder;

/// <summary>
/// Constructeur de position : palette de pièces, trait, roques, prise en passant, compteurs et
/// saisie de la FEN, avec validation à chaque changement du modèle.
///
/// <para>Les flèches du clavier pilotent la palette depuis n'importe quel contrôle de la feuille
/// (◀ ▶ la pièce, ▲ ▼ la couleur), sauf quand le contrôle focalisé s'en sert lui-même.
/// Clic droit sur une case : la vider ou y marquer la prise en passant.</para>
/// </summary>
public partial class PositionBuilderSheet : UserControl
{
    /// <summary>Liseré d'alerte de la FEN invalide.</summary>
    private static readonly IBrush InvalidBorder =
        new ImmutableSolidColorBrush(Color.FromRgb(0xFF, 0x45, 0x3A), 1.0);

    private readonly PositionBuilderModel _model = new(null);
    private ChessPiece? _selected = new(PieceKind.Pawn, PieceColor.White);
    private bool _flipped;
    private bool _syncing;
    private bool _fenInvalid;
    private int _contextSquare;

    private IReadOnlyList<PaletteCell> _blancs = [];
    private IReadOnlyList<PaletteCell> _noirs = [];

    /// <summary>Position validée et appliquée (FEN).</summary>
    public event EventHandler<PositionConfirmedEventArgs>? Confirmed;
    public event EventHandler? Cancelled;

    /// <summary>« Copier en image » demandé pour la position courante.</summary>
    public event EventHandler<PositionImageRequestedEventArgs>? CopyImageRequested;

    public PositionBuilderSheet()
    {
        InitializeComponent();
        Board.Model = _model;
        Board.Flipped = _flipped;
        Board.SquareTapped += OnBoardSquareTapped;
        Board.SquareRightTapped += OnBoardSquareRightTapped;
        _model.Changed += (_, _) => SyncFromModel();
        // Tunnel routing lets the sheet see arrow keys before a focused child consumes them;
        // OnSheetKeyDown then decides whether to leave them to that child.
        AddHandler(KeyDownEvent, OnSheetKeyDown, RoutingStrategies.Tunnel);
        // Sans focus, aucune touche n'atteint la feuille : on le prend au chargement.
        Loaded += (_, _) => Focus();

        BuildPalette();
        SyncPaletteSelection();
        SyncFromModel();
    }

    private void BuildPalette()
    {
        _blancs = new[] { "wP", "wN", "wB", "wR", "wQ", "wK" }
            .Select(t => MakeCell(t))
            .Append(MakeCell("eraser", Loc.T("Constructeur.GommeClicCaseVider")))
            .ToList();
        _noirs = new[] { "bP", "bN", "bB", "bR", "bQ", "bK" }
            .Select(t => MakeCell(t))
            .ToList();

        WhitePaletteRow.ItemsSource = _blancs;
        BlackPaletteRow.ItemsSource = _noirs;
        SyncPaletteImages();
    }

    private IEnumerable<PaletteCell> ToutesLesCellules() => _blancs.Concat(_noirs);

    /// <summary>Pose les sprites du set courant dans les cellules de palette (au montage).</summary>
    private void SyncPaletteImages()
    {
        var setId = PieceSets.CurrentId;
        foreach (var c in ToutesLesCellules())
        {
            // The eraser cell has no piece sprite, so it is skipped.
            if (c.IsEraser)
                continue;
            // If no thumbnail is returned, the cell keeps whatever image it already had.
            if (PieceSets.Thumbnail(setId, c.Tag, 72) is { } pix)
                c.Image = pix;
        }
    }

    /// <summary>Préremplit la feuille avec la FEN donnée (si le modèle l'accepte).</summary>
    public void SetInitialFen(string fen)
    {
        // The return value is ignored: if the model refuses the FEN, the box shows the model's
        // current FEN and the error flag is reset, so the sheet never opens showing an error.
        _model.TryLoadFen(fen);
        FenBox.Text = _model.Fen;
        // Set directly rather than through SetFenInvalid, so the border and error label are left
        // as they are; SyncFromModel below only resets them when the box text changes.
        _fenInvalid = false;
        SyncFromModel();
    }

    public string CurrentFen => _model.Fen;

    /// <summary>L'échiquier de la feuille.</summary>
    public Control BoardVisual => Board;

    // ───────────────────────────── modèle → vue ─────────────────────────────

    private void SyncFromModel()
    {
        // While _syncing is true, the IsChecked writes below raise the toggle handlers, which
        // return early; without the flag each write would be pushed back into the model and raise
        // Changed again mid-sync.
        _syncing = true;
        SideWhite.IsChecked = _model.SideToMove == PieceColor.White;
        SideBlack.IsChecked = _model.SideToMove == PieceColor.Black;
        WhiteOO.IsChecked = _model.WhiteOO;
        WhiteOOO.IsChecked = _model.WhiteOOO;
        BlackOO.IsChecked = _model.BlackOO;
        BlackOOO.IsChecked = _model.BlackOOO;
        HalfmoveValue.Text = _model.HalfmoveClock.ToString(CultureInfo.InvariantCulture);
        FullmoveValue.Text = _model.FullmoveNumber.ToString(CultureInfo.InvariantCulture);

        // The text is only rewritten when it differs, so a FEN the user is still typing or that
        // failed to load stays in the box; rewriting it also clears the error outline because the
        // box now matches the model.
        if (FenBox.Text != _model.Fen)
        {
            FenBox.Text = _model.Fen;
            SetFenInvalid(false);
        }

        var erreurs = _model.ValidationErrors;
        var valide = erreurs.Count == 0;
        ValidationIcon.Icon = valide ? "IconCheckmarkCircleFill" : "IconExclamationmarkTriangleFill";
        ValidationIcon.Foreground = valide
            ? this.TryFindResource("Success", out var succ) ? succ as IBrush : null
            : new ImmutableSolidColorBrush(BoardPalette.SystemOrange, 1.0);
        ValidationTitle.Text = valide ? "VALIDATION" : Loc.T("Constructeur.Corriger");
        ValidationOk.IsVisible = valide;
        ValidationList.ItemsSource = erreurs.Select(e => new ValidationLine(e)).ToList();

        ApplyButton.IsEnabled = _model.IsValid;
        CopyImageButton.IsEnabled = _model.IsValid;   // rien à rendre si la FEN est refusée
        _syncing = false;
    }

    // ───────────────────────────── échiquier ─────────────────────────────

    private void OnBoardSquareTapped(object? sender, BoardSquareEventArgs e)
    {
        // Shift+clic = poser la pièce choisie dans l'autre couleur (la gomme reste la gomme).
        ChessPiece? piece = _selected is { } p && e.Shift
            ? p with { Color = PositionDraft.Opposite(p.Color) }
            : _selected;
        _model.SetPiece(piece, e.Square);
    }

    private void OnBoardSquareRightTapped(object? sender, BoardSquareEventArgs e)
    {
        // The square is stored in a field because the menu items' Click handlers run later, after
        // this handler has returned.
        _contextSquare = e.Square;
        var vider = new MenuItem { Header = "Vider la case" };
        vider.Click += (_, _) => _model.SetPiece(null, _contextSquare);
        var enPassant = new MenuItem { Header = Loc.T("Constructeur.MarquerPassantIci") };
        enPassant.Click += (_, _) => _model.EnPassantSquare = _contextSquare;
        List<Control> items = [vider, new Separator(), enPassant];

        // "Clear en passant" is only offered when a square is currently marked.
        if (_model.EnPassantSquare is not null)
        {
            var aucun = new MenuItem { Header = Loc.T("Constructeur.EffacerPassant") };
            aucun.Click += (_, _) => _model.EnPassantSquare = null;
            items.Add(aucun);
        }

        var menu = new ContextMenu
        {
            ItemsSource = items,
            Placement = PlacementMode.Pointer,
        };
        menu.Open(Board);
    }

    private void OnToggleFlip(object? sender, RoutedEventArgs e)
    {
        _flipped = !_flipped;
        Board.Flipped = _flipped;
        FlipLabel.Text = _flipped ? Loc.T("Constructeur.NoirsBas") : Loc.T("Constructeur.BlancsBas");
    }

    // Sélection de palette depuis une cellule (gomme = aucune pièce).
    private void ChoisirDansPalette(string tag)
    {
        // Any tag other than "eraser" must be two characters, colour then kind, as PieceFromTag
        // reads tag[0] and tag[1].
        _selected = tag == "eraser" ? null : PieceFromTag(tag);
        SyncPaletteSelection();
    }

    /// <summary>Cellule de palette reliée à la sélection de sa pièce.</summary>
    private PaletteCell MakeCell(string tag, string? tooltip = null) => new()
    {
        Tag = tag,
        Tooltip = tooltip,
        Activate = new RelayCommand(() => ChoisirDansPalette(tag)),
    };

    /// <summary>
    /// Unrecognised kind letters fall back to Pawn, and any colour letter other than 'w' gives
    /// Black.
    /// </summary>
    private static ChessPiece? PieceFromTag(string tag) =>
        new(tag[1] switch
            {
                'N' => PieceKind.Knight,
                'B' => PieceKind.Bishop,
                'R' => PieceKind.Rook,
                'Q' => PieceKind.Queen,
                'K' => PieceKind.King,
                _ => PieceKind.Pawn,
            },
            tag[0] == 'w' ? PieceColor.White : PieceColor.Black);

    /// <summary>Tag de palette d'une pièce (inverse de <see cref="PieceFromTag"/>).</summary>
    private static string TagFor(ChessPiece piece)
    {
        var kind = piece.Kind switch
        {
            PieceKind.Knight => "N",
            PieceKind.Bishop => "B",
            PieceKind.Rook => "R",
            PieceKind.Queen => "Q",
            PieceKind.King => "K",
            _ => "P",
        };
        // For a black knight this gives "bN", matching the palette tag that PieceFromTag reads
        // back.
        return (piece.Color == PieceColor.White ? "w" : "b") + kind;
    }

    /// <summary>Liseré de la sélection courante (gomme si null) ; toutes les autres cellules le perdent.</summary>
    private void SyncPaletteSelection()
    {
        // With no piece selected the eraser cell gets the outline; this relies on TagFor producing
        // exactly the tags used to build the palette cells.
        var tag = _selected is { } p ? TagFor(p) : "eraser";
        foreach (var cell in ToutesLesCellules())
            cell.IsSelected = cell.Tag == tag;
    }

    /// <summary>
    /// Contrôleur de palette : ◀ ▶ parcourent les types de pièce (ordre de <see cref="PieceKind"/>),
    /// ▲ ▼ changent la couleur.
    /// </summary>
    private void CyclePalette(Key key)
    {
        var kinds = Enum.GetValues<PieceKind>();
        switch (key)
        {
            case Key.Left or Key.Right:
                {
                    var sens = key == Key.Right ? 1 : -1;
                    if (_selected is { } p)
                    {
                        // Adding kinds.Length before the modulo keeps the index non-negative when
                        // stepping left from the first kind; with six kinds, Left from index 0
                        // gives (0 - 1 + 6) % 6 = 5.
                        var index = (Array.IndexOf(kinds, p.Kind) + sens + kinds.Length) % kinds.Length;
                        _selected = p with { Kind = kinds[index] };
                    }
                    else
                    {
                        // Depuis la gomme : on repart du pion blanc.
                        _selected = new ChessPiece(PieceKind.Pawn, PieceColor.White);
                    }
                    break;
                }
            case Key.Up or Key.Down:
                // The eraser has no colour, so Up and Down leave it selected unchanged.
                if (_selected is { } q)
                    _selected = q with { Color = PositionDraft.Opposite(q.Color) };
                break;
            default:
                // Return rather than break, so keys this method does not handle skip the palette
                // refresh.
                return;
        }
        SyncPaletteSelection();
    }

    /// <summary>
    /// Flèches du contrôleur de palette depuis n'importe où dans la feuille, interceptées avant les
    /// contrôles enfants, sauf quand le contrôle focalisé utilise lui-même les flèches.
    /// </summary>
    private void OnSheetKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down))
            return;

        // Champs, toggles et listes gardent leurs flèches (caret, cocher, liste déroulante).
        var focus = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        // These controls use the arrows themselves (caret, checking, list, value), so the key is
        // left unhandled and passes on to them.
        if (focus is TextBox or RadioButton or CheckBox or ComboBox or Slider or ScrollBar)
            return;

        CyclePalette(e.Key);
        // Marking the event handled stops the tunnelled arrow from also moving focus or scrolling
        // in a child control.
        e.Handled = true;
    }

    // ───────────────────────────── trait, roques, compteurs ─────────────────────────────

    private void OnSideToMoveChanged(object? sender, RoutedEventArgs e)
    {
        if (_syncing)
            return;
        // Both radio buttons raise this handler; reading only SideBlack keeps the result well
        // defined while one is checked and the other unchecked.
        _model.SideToMove = SideBlack.IsChecked == true ? PieceColor.Black : PieceColor.White;
    }

    private void OnCastlingChanged(object? sender, RoutedEventArgs e)
    {
        if (_syncing)
            return;
        // All four rights are copied on every change, so one handler serves every checkbox.
        _model.WhiteOO = WhiteOO.IsChecked == true;
        _model.WhiteOOO = WhiteOOO.IsChecked == true;
        _model.BlackOO = BlackOO.IsChecked == true;
        _model.BlackOOO = BlackOOO.IsChecked == true;
    }

    /// <summary>
    /// Changes are handed straight to the model; any limits on the counters are up to the model,
    /// and the displayed values come back through Changed.
    /// </summary>
    private void OnHalfmoveMinus(object? sender, RoutedEventArgs e) => _model.HalfmoveClock -= 1;
    private void OnHalfmovePlus(object? sender, RoutedEventArgs e) => _model.HalfmoveClock += 1;
    private void OnFullmoveMinus(object? sender, RoutedEventArgs e) => _model.FullmoveNumber -= 1;
    private void OnFullmovePlus(object? sender, RoutedEventArgs e) => _model.FullmoveNumber += 1;

    private void OnClearBoard(object? sender, RoutedEventArgs e) => _model.ClearBoard();
    private void OnStartingPosition(object? sender, RoutedEventArgs e) => _model.SetStartingPosition();
    private void OnMirror(object? sender, RoutedEventArgs e) => _model.Mirror();

    // ───────────────────────────── FEN ─────────────────────────────

    private void OnFenBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        LoadFenFromBox();
        e.Handled = true;
    }

    private void OnLoadFen(object? sender, RoutedEventArgs e) => LoadFenFromBox();

    private void LoadFenFromBox()
    {
        // On success the model raises Changed and SyncFromModel rewrites the box with the model's
        // FEN; the error state follows the load result here, since the box may already match.
        SetFenInvalid(!_model.TryLoadFen(FenBox.Text ?? string.Empty));
    }

    private async void OnPasteFen(object? sender, RoutedEventArgs e)
    {
        // Coller = remplacer : charge si valide, signale la FEN invalide sinon.
        var pressePapiers = TopLevel.GetTopLevel(this)?.Clipboard;
        if (pressePapiers is null)
            return;
        try
        {
            // The text is trimmed so stray spaces or line breaks from the clipboard don't count as
            // part of the FEN.
            var texte = await pressePapiers.GetTextAsync() ?? string.Empty;
            FenBox.Text = texte.Trim();
            LoadFenFromBox();
        }
        catch (InvalidOperationException)
        {
            // Presse-papiers indisponible : rien à coller.
        }
    }

    private void SetFenInvalid(bool invalid)
    {
        // Skipping redundant calls avoids clearing or rewriting the border on every sync.
        if (_fenInvalid == invalid)
            return;
        _fenInvalid = invalid;
        FenError.IsVisible = invalid;
        if (invalid)
            FenBox.BorderBrush = InvalidBorder;
        else
            FenBox.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty);
    }

    // ───────────────────────────── boutons du bas ─────────────────────────────

    private void OnCopyImage(object? sender, RoutedEventArgs e)
    {
        // The button is already disabled when the position is invalid; this check still guards the
        // event from firing for an invalid FEN.
        if (!_model.IsValid)
            return;
        // The orientation is sent along so the image matches the board as currently shown.
        CopyImageRequested?.Invoke(this, new PositionImageRequestedEventArgs(_model.Fen, _flipped));
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Cancelled?.Invoke(this, EventArgs.Empty);

    private void OnApply(object? sender, RoutedEventArgs e)
    {
        // Confirmed is only raised for a FEN the model accepts.
        if (!_model.IsValid)
            return;
        Confirmed?.Invoke(this, new PositionConfirmedEventArgs(_model.Fen));
    }
}
