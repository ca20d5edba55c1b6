using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views.Explorer;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Views;

public partial class SessionView : UserControl
{

    /// <summary>
    /// Construit le profil de temps de la ligne principale pour dessiner la carte
    /// Temps de l'onglet Vue d'ensemble ; profil vide tant qu'aucun coup n'est joué.
    /// </summary>
    private void BuildTimeProfile()
    {
        // Aucun coup joué : profil vide, carte masquée.
        if (!_mainline.Any(n => n.Ply > 0))
        {
            Analysis.SetTimeProfile([]);
            return;
        }
        // The floor of 1 s keeps the division below from ever hitting zero. It also keeps a game
        // of sub-second moves from drawing every bar at full width.
        double max = 1;
        for (int i = 0; i < _mainline.Count; i++)
        {
            // Moves with no recorded time are skipped, so they never set the scale.
            if (TimeSpentOnMove(i) is { } t && t > max) max = t;
        }
        var lignes = new List<Inspector.TimeProfileRow>();
        for (int i = 0; i < _mainline.Count; i++)
        {
            var n = _mainline[i];
            double? t = TimeSpentOnMove(i);
            // Ratio is time over the longest move, clamped to 0.02–1. With max 60 s, a 0.5 s move
            // gets 0.02 rather than 0.008, so it stays visible. An untimed move gets exactly 0 and
            // the label "—".
            lignes.Add(new Inspector.TimeProfileRow
            {
                Ply = n.Ply,
                NumberLabel = n.IsWhiteMove
                    ? n.MoveNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) + "."
                    : "",
                San = Notation.Styled(n.San),
                Ratio = t is { } x ? Math.Min(1.0, Math.Max(0.02, x / max)) : 0.0,
                TimeLabel = t is { } x2 ? FormatThinking(x2) : "—",
                IsWhite = n.IsWhiteMove,
            });
        }
        Analysis.SetTimeProfile(lignes);
    }

    /// <summary>
    /// Temps de réflexion lisible (0.0s, 12s, 3m 5s, 1h 2m) ; 0.0s si la valeur
    /// n'est pas finie.
    /// </summary>
    private static string FormatThinking(double seconds)
    {
        if (!double.IsFinite(seconds)) return "0.0s";
        // The cap at 3,600,000 s keeps the int casts below in range. A negative value reads as
        // 0.0s.
        double v = Math.Min(Math.Max(0, seconds), 3600 * 1000);
        // Below 10 s there is one decimal: 9.96 prints "10.0s" here, not in the next branch.
        if (v < 10) return v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s";
        if (v < 60) return Math.Round(v) + "s";
        // For example, 185 s gives "3m 5s".
        if (v < 3600) return (int)v / 60 + "m " + (int)v % 60 + "s";
        // From one hour up the seconds are dropped: 3725 s gives "1h 2m".
        return (int)v / 3600 + "h " + (int)v % 3600 / 60 + "m";
    }

    /// <summary>
    /// Ouvre le commentaire du coup en popover (commentaire riche, F10).
    /// </summary>
    private void OpenCommentEditor(HalfMove move)
    {
        // The board first moves to the commented move, so the position shown matches the text
        // being edited.
        if (!ReferenceEquals(move, _currentNode)) GoToNode(move);
        var popover = new Views.Sheets.CommentEditorPopover();
        popover.SetText(move.Comment ?? "");
        var veil = new Border
        {
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Black, 0.45),
            Child = new Border
            {
                Child = popover,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            },
        };
        // The veil sits in the root grid. Spanning its three columns dims the whole screen under
        // the popover.
        RootGrid.Children.Add(veil);
        Grid.SetColumnSpan(veil, 3);
        // Every exit path removes the same veil instance. Removal comes before the session write,
        // so the overlay is gone even if saving throws.
        void CloseCommentEditor() => RootGrid.Children.Remove(veil);
        popover.Saved += text =>
        {
            CloseCommentEditor();
            _ = SaveNote(NoteIdOf(move), text);
        };
        popover.Deleted += () =>
        {
            CloseCommentEditor();
            // Deleting stores null, not an empty string.
            _ = SaveNote(NoteIdOf(move), null);
        };
        // Cancel only closes: the comment and the saved file are left as they were.
        popover.Cancelled += CloseCommentEditor;
    }

    // Valeur entière d'une balise PGN ([Nom "123"]), null si absente ou illisible.
    private static int? TagInt(string pgn, string name)
    {
        // Only a quoted run of digits matches, so a negative or empty value gives null. A value
        // too large for int also fails TryParse and gives null.
        var m = System.Text.RegularExpressions.Regex.Match(pgn, @"\[" + name + @"\s+""(\d+)""\]");
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : (int?)null;
    }

    /// <summary>
    /// L'analyse est disponible (jamais en cours et une partie déjà analysée) :
    /// l'en-tête grise l'action « Analyser » en ce cas.
    /// </summary>
    public bool IsAnalysisAvailable => !_analyzing && _analyzedByNode.Count > 0;

    /// <summary>
    /// L'analyse vient d'être terminée ou effacée : la fenêtre reflète que
    /// « Analyser » est disponible ou non.
    /// </summary>
    public event Action? AnalysisStateChanged;

    /// <summary>
    /// Le coup courant a changé (MoveList.CurrentMoveChanged) : le menu « Aller »
    /// se regrise et les chevrons suivent.
    /// </summary>
    public event Action? CurrentMoveChanged;

    /// <summary>
    /// L'utilisateur est du côté des pièces noires (échiquier retourné).
    /// </summary>
    public bool UserIsBlack => _flipped;

    /// <summary>
    /// Code + nom ECO de l'ouverture atteinte, lus dans la barre (même source que
    /// le bouton qu'ils remplacent) pour le menu « Analyse ».
    /// </summary>
    public (string Code, string Name) OpeningLabels => (ToolbarVM.EcoCode, ToolbarVM.EcoName);

    /// <summary>
    /// FEN de la case examinée pour l'envoyer au bloc-notes (« envoyer la
    /// position au bloc-notes »). Sans case examinée, le FEN de départ.
    /// </summary>
    public string CurrentFen => _currentNode?.Fen ?? _startFen;

    /// <summary>
    /// L'échiquier est retourné.
    /// </summary>
    public bool BoardFlipped => _flipped;

    /// <summary>
    /// Au menu « Analyse » pour cocher « Pendule » s'il y en a une.
    /// </summary>
    public bool HasClocks => _mainline.Any(n => n.Clock != null);

    /// <summary>
    /// Actions appelées des boutons et du menu (flip, analyse, mistakes, inspector,
    /// colonne).
    /// </summary>
    public void MenuFlip() => Flip();
    /// <summary>
    /// A second analysis is never started while one is running.
    /// </summary>
    public void MenuAnalyze() { if (!_analyzing) Analyze(); }
    public void MenuNextMistake() => JumpMistake(1);
    public void MenuPrevMistake() => JumpMistake(-1);
    public void MenuToggleInspector() => ToggleInspector();

    /// <summary>
    /// Colonne d'analyse : le même rappel de bascule que son bouton, l'action du
    /// menu et son état suivent ainsi un seul chemin.
    /// </summary>
    public void MenuToggleAnalysisColumn() => OnAnalysisColumnToggle(null, null);

    /// <summary>
    /// Les tailles de texte proposées, dans l'ordre croissant.
    /// </summary>
    public static IReadOnlyList<double> TextScaleValues => CransDeTexte.Tous;

    /// <summary>
    /// Taille de texte en cours, pour cocher l'entrée du menu.
    /// </summary>
    public double CurrentTextScale => AppSettings.Current.TextScale;

    /// <summary>
    /// Passe au cran de texte voisin (direction + ou -), en partant du cran le plus
    /// proche de la taille en cours.
    /// </summary>
    public void MenuStepTextScale(int direction) =>
        MenuSetTextScale(CransDeTexte.Pas(CransDeTexte.CranLePlusProche(CurrentTextScale), direction));

    /// <summary>
    /// Un cran choisi au menu : applique la taille, reconstruit le menu et prévient
    /// les abonnés.
    /// </summary>
    public void MenuSetTextScale(double valeur)
    {
        ApplyTextScale(valeur);
        BuildTextScaleMenu();
        // Subscribers are told only after the size is applied and the menu rebuilt, so they see
        // the new checked entry.
        TextScaleChanged?.Invoke(this, valeur);
    }

    public event EventHandler<double>? TextScaleChanged;

    /// <summary>
    /// Explorateur : bascule replié / déplié.
    /// </summary>
    public void MenuToggleExplorer() =>
        Explorer.IsCollapsed = !Explorer.IsCollapsed;

    /// <summary>
    /// Commentaire du coup examiné ; sans case examinée, aucun effet.
    /// </summary>
    public void MenuEditComment()
    {
        var node = _currentNode;
        if (node != null) OpenCommentEditor(node);
    }

    /// <summary>
    /// PGN de la partie dans le presse-papiers.
    /// </summary>
    public async void MenuCopyPgn()
    {
        // With no top-level window or clipboard, nothing is copied and no error is raised.
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(CurrentPgn);
    }

    /// <summary>
    /// FEN de la position en cours (racine : FEN de départ) dans le presse-papiers.
    /// </summary>
    public async void MenuCopyFen()
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(CurrentFen);
    }

    // Texte d'évaluation d'un coup analysé : mat (M3, -M2) ou centipions (+0.4),
    // null sans valeur.
    private static string? EvalText(AnalyzedMove move)
    {
        switch (move.EvalMate)
        {
            // A mate of 0 prints "M0" here, while EvalTextOf prints "-M0" for the same value.
            case int m when m >= 0: return "M" + m;
            case int m: return "-M" + Math.Abs(m);
            default:
                // Centipawns show as pawns with one decimal: 37 gives "+0.4", -250 gives "-2.5".
                return move.EvalCp is int cp
                    ? (cp >= 0 ? "+" : "") + (cp / 100.0).ToString("0.0",
                        System.Globalization.CultureInfo.InvariantCulture)
                    : null;
        }
    }

    // == Menus des barres flottantes ==

    /// <summary>
    /// Menu contextuel des barres haute et basse, ouvert au clic droit.
    /// </summary>
    private void BrancherMenuDesBarres()
    {
        TopBar.ContextRequested += OuvrirMenuDeBarre;
        BottomBar.ContextRequested += OuvrirMenuDeBarre;
    }

    private void OuvrirMenuDeBarre(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Control cible)
            return;
        // Marking the request handled stops the parent controls from opening their own menu.
        e.Handled = true;
        var entrees = new List<Control>
        {
            Item(Dallenex.Windows.Localization.Loc.T("Chrome.RechercherCettePosition"),
                () => MainWindow.Instance?.RechercherCettePosition(CurrentFen)),
        };
        string? url = UrlDeLaPartie();
        // The copy entry and its separator appear only when the Site tag holds an http or https
        // address.
        if (url != null && url.Length > 0)
        {
            entrees.Add(new Separator());
            entrees.Add(Item(Dallenex.Windows.Localization.Loc.T("Bibliotheque.CopierUrl"),
                () => _ = CopierUrlAsync(url)));
        }
        MenuItem Item(string entete, Action geste)
        {
            var item = new MenuItem { Header = entete };
            item.Click += (_, _) => geste();
            return item;
        }
        var menu = new ContextMenu { ItemsSource = entrees, PlacementTarget = cible };
        menu.Open(cible);
    }

    /// <summary>
    /// URL de la partie lue dans la balise Site du PGN, seulement si c'est une
    /// adresse http ou https ; null sinon.
    /// </summary>
    private string? UrlDeLaPartie()
    {
        string? site = Services.Library.StudiesStore.ExtractHeaderTag(CurrentPgn, "Site");
        if (site is not { Length: > 0 })
            return null;
        // Any other scheme or free text in Site is treated as no URL.
        return site.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || site.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? site
            : null;
    }

    private async System.Threading.Tasks.Task CopierUrlAsync(string url)
    {
        var fenetre = MainWindow.Instance;
        if (fenetre != null)
            await fenetre.CopierVersPressePapiersAsync(url);
    }

    // == Lignes du moteur ==
    // Une ligne n'est retenue que si elle porte sur la position de base de l'évaluation ;
    // la ligne de rang 1 réveille aussi l'attente d'une position d'arrivée.

    private void OnPvLineDetail(EngineLineRaw line)
    {
        // Engine lines may arrive off the UI thread. Everything that reads or writes _pvRaw and
        // _childWaiter runs on the UI thread through this post.
        Dispatcher.UIThread.Post(() =>
        {
            // Lines about any position other than the current evaluation base are dropped. This
            // keeps stale lines from a previous position out of _pvRaw.
            if (!EnginePosition.Accepts(EvaluationBaseFen, line.Fen))
                return;
            // One slot per rank: a newer line replaces the older one of the same rank.
            _pvRaw[line.Rank] = line;
            // The best line moves the eval bar, so the bar follows the live engine on every
            // position, not only the positions a full analysis has scored.
            if (line.Rank == 1) SetEvalBarFromEngine(line);
            // A waiter is satisfied only by a rank-1 line whose first move is legal in the arrival
            // position. That shows the line is about that position and not the one before the
            // move.
            if (line.Rank == 1 && _childWaiter is { } attente
                && line.Moves.Count > 0 && attente.LegalSans.Contains(line.Moves[0]))
            {
                // The waiter is cleared before completing, so a later line cannot complete it a
                // second time.
                _childWaiter = null;
                attente.Source.TrySetResult(line);
            }
        });
    }

    /// <summary>
    /// Fige les lignes du parent, triées par rang, au moment du coup.
    /// </summary>
    private void CaptureParentLines()
    {
        // The snapshot is taken at move time, because _pvRaw is then overwritten by lines for the
        // new position.
        _parentLines = _pvRaw.Values.OrderBy(l => l.Rank).ToList();
    }

    private void ClassifyPlayed(HalfMove? node)
    {
        var parent = _parentLines;
        // The captured lines are consumed once: each capture classifies at most one move.
        _parentLines = null;
        if (node == null || parent == null || parent.Count == 0)
        {
            LogClassify("  (pas de classification : nœud=" + (node?.San ?? "nul")
                + " lignes-parent=" + (parent?.Count ?? 0) + ")");
            return;
        }
        // Déjà classé : inutile de recalculer.
        if (node.Classification.HasValue)
            return;

        // La meilleure ligne du parent doit être le rang 1 et porter au moins un coup.
        if (parent[0].Rank != 1 || parent[0].Moves.Count == 0)
            return;

        _ = ClassifyPlayedAsync(node, parent);
    }

    private async System.Threading.Tasks.Task ClassifyPlayedAsync(HalfMove node, List<EngineLineRaw> parent)
    {
        try
        {
            var best = parent[0];
            string played = node.San;
            // Moves are compared by SAN string, exactly as the engine lines give them.
            bool isTop = best.Moves[0] == played;
            var playedRaw = parent.FirstOrDefault(l => l.Moves.Count > 0 && l.Moves[0] == played);
            int? afterCp; int? afterMate;
            if (playedRaw != null)
            {
                // The played move is in the parent's top lines, so its eval is already from the
                // mover's side.
                afterCp = playedRaw.Cp; afterMate = playedRaw.Mate;
            }
            else
            {
                // Coup pas dans le top N : la ligne de la position d'arrivée donne son
                // évaluation (jusqu'à 4 s d'attente) plutôt qu'un zéro arbitraire.
                var child = await WaitChildLineAsync(node.Fen).ConfigureAwait(true);
                if (child == null)
                {
                    LogClassify($"  (pas de classification : {played} hors des {parent.Count} lignes du parent, et la position "
                        + "d'arrivée n'a rien rendu)");
                    return;
                }
                // Évaluation vue par l'adversaire : on inverse le signe.
                afterCp = child.Cp is int c ? -c : (int?)null;
                afterMate = child.Mate is int m ? -m : (int?)null;
            }
            string key = await _client.ClassifyMoveAsync(
                best.Cp, best.Mate, afterCp, afterMate, isTop, _cancel.Token).ConfigureAwait(true);
            // A null key leaves the move unclassified, and nothing is logged.
            if (key is null)
                return;
            ApplyPlayedClassification(node, key, EvalTextOf(afterCp, afterMate));
        }
        catch (OperationCanceledException)
        {
            // Navigation en cours : la valeur attendue de ce coup ne vaut plus.
        }
        catch (Exception ex)
        {
            LogClassify("classification impossible : " + ex.Message);
        }
    }

    /// <summary>
    /// Ligne de rang 1 de la position d'arrivée : celle déjà connue si elle y
    /// correspond, sinon la prochaine reçue (au plus 4 s) ; null à défaut.
    /// </summary>
    private async System.Threading.Tasks.Task<EngineLineRaw?> WaitChildLineAsync(string childFen)
    {
        if (string.IsNullOrEmpty(childFen))
            return null;
        IReadOnlyList<LegalMove> legal;
        // Any failure to list legal moves counts as "no line", so classification is skipped rather
        // than thrown.
        try { legal = await _client.LegalMovesAsync(childFen, _cancel.Token).ConfigureAwait(true); }
        catch { return null; }
        var legalSans = new HashSet<string>(legal.Select(m => m.San), StringComparer.Ordinal);
        // Ligne déjà reçue pour la position d'arrivée : son premier coup y est légal.
        if (_pvRaw.TryGetValue(1, out var current)
            && current.Moves.Count > 0 && legalSans.Contains(current.Moves[0]))
            return current;
        // Sinon on attend la prochaine ligne de rang 1 qui y correspond.
        var waiter = new ChildLineWaiter { LegalSans = legalSans };
        // Only one wait is live at a time: a newer call replaces this waiter.
        _childWaiter = waiter;
        var gagnant = await System.Threading.Tasks.Task.WhenAny(
            waiter.Source.Task, System.Threading.Tasks.Task.Delay(4000)).ConfigureAwait(true);
        // The slot is cleared only if it still holds this waiter, so a newer wait started
        // meanwhile is left in place.
        if (ReferenceEquals(_childWaiter, waiter))
            _childWaiter = null;
        // Result is read only when the waiter's task won the race, so it has already completed.
        return ReferenceEquals(gagnant, waiter.Source.Task) ? waiter.Source.Task.Result : null;
    }

    private void ApplyPlayedClassification(HalfMove node, string key, string? eval)
    {
        var c = MoveClassificationInfo.Parse(key);
        if (c is null)
            return;
        node.Classification = c;
        node.Eval = eval;
        MoveList.RefreshMove(node);
        // The board badge changes only if the classified move is the one on show. A classification
        // for an earlier move finishing late leaves the current badge alone.
        if (ReferenceEquals(node, _currentNode) || ReferenceEquals(node, _ephemeralTip))
            Board.BadgeClassification = ToolbarVM.ShowClassificationBadges
                ? DisplayClassificationKeyOf(node) : null;
        LogClassify($"  coup joué {node.San} (ply {node.Ply})"
            + (node.IsEphemeral ? " [exploration]" : "")
            + $" → {MoveClassificationInfo.Label(c.Value)} [{key}] éval {eval}");
    }

    // Journal de diagnostic de la classification, borné à 40 000 caractères.
    private void LogClassify(string line)
    {
        // The length is checked before appending, so the log can pass 40,000 by the size of one
        // last line.
        if (_classifyLog.Length < 40_000)
            _classifyLog.AppendLine(line);
    }

    // Script « <ply>|<coup,coup,...>[|echap] » : se place au coup, attend que le
    // moteur ait rendu ses lignes, joue la suite, puis écrit le rapport : lignes,
    // bandeau et badge de l'échiquier.
    private async System.Threading.Tasks.Task DumpClassifyDiagnostics(string script, string path)
    {
        var parts = script.Split('|');
        // The script must hold at least "<ply>|"; a bad ply number or a missing second part
        // throws.
        int ply = int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
        var sans = parts[1].Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        GoTo(ply);
        // The 4 s pause gives the engine time to send lines for the start position before the
        // first move is played.
        await System.Threading.Tasks.Task.Delay(4000).ConfigureAwait(true);
        LogClassify($"départ ply={_currentPly} lignes-parent={_pvRaw.Count}");
        foreach (var san in sans)
        {
            // Le coup est cherché parmi les coups légaux de la position affichée.
            IReadOnlyList<LegalMove> legal;
            try { legal = await _client.LegalMovesAsync(DisplayFen, _cancel.Token); }
            catch (Exception ex) { LogClassify("legalMoves : " + ex.Message); break; }
            var move = legal.FirstOrDefault(m => m.San == san);
            if (move == null)
            {
                LogClassify("coup illégal ici : " + san);
                break;
            }
            LogClassify("— on joue " + san);
            ApplyUserMove(move, false, false);
            // 8 s per move leaves room for the 4 s arrival-line wait plus the classification call.
            await System.Threading.Tasks.Task.Delay(8000).ConfigureAwait(true);
        }
        LogClassify($"bandeau d'aperçu={(MoveList.ShowPreviewBadge ? "affiché" : "masqué")}"
            + $"  racine-éphémère={_ephemeralRoot?.San ?? "(aucune)"}"
            + $"  badge-échiquier={Board.BadgeClassification ?? "(aucun)"}");
        LogClassify("--- liste des coups ---");
        DumpRows("  ");
        // Escape is run only if exploration is actually active after the moves.
        if (Exploring && parts.Length > 2 && parts[2] == "echap")
        {
            ExitExploration();
            LogClassify("--- après Échap ---");
            LogClassify("bandeau d'aperçu=" + (MoveList.ShowPreviewBadge ? "affiché" : "masqué")
                + "  racine-éphémère=" + (_ephemeralRoot?.San ?? "(aucune)"));
            DumpRows("  ");
        }
        LogClassify("--- fin ---");
        // Write errors are ignored; the log stays in memory.
        try { await System.IO.File.WriteAllTextAsync(path, _classifyLog.ToString(), default); } catch { }
    }

    private void DumpRows(string indent)
    {
        // The row model starts at the mainline's first move, or at the ephemeral root when the
        // mainline is empty.
        var model = new MoveListRowModel(_mainline.Count > 0 ? _mainline[0] : _ephemeralRoot,
            VariationDisplayMode.All, null);
        foreach (var row in model.Rows)
        {
            switch (row)
            {
                case PairRow pair:
                    LogClassify($"{indent}paire {pair.Number}. {Describe(pair.White)} {Describe(pair.Black)}");
                    break;
                case CrossroadsRow cr:
                    LogClassify($"{indent}carrefour au lieu de {Describe(cr.Replaced)} "
                        + $"profondeur={cr.Depth} options={cr.Options.Count}");
                    foreach (var o in cr.Options)
                        LogClassify($"{indent}  {o.Letter} perte={o.Loss?.ToString("0") ?? "?"} "
                            + "[" + string.Join(" ", o.Moves.Select(Describe)) + "]");
                    break;
            }
        }
    }

    private static string Describe(HalfMove? move)
    {
        if (move == null)
            return "…";
        string s = move.San;
        if (move.Classification is { } cls)
            s += "[" + MoveClassificationInfo.Label(cls) + MoveClassificationInfo.Symbol(cls) + "]";
        if (move.IsEphemeral)
            s += $"{{éphémère italique={move.SanStyle} opacité={move.ContentOpacity:0.00}"
                + " liseré=pointillé}";
        return s;
    }

    // == Classification du coup ==
    // Clé de classification d'un coup (nom en minuscules), null si non classé.

    private static string? ClassificationKeyOf(HalfMove? node) =>
        node?.Classification is { } c ? c.ToString().ToLowerInvariant() : null;

    // Texte d'évaluation après le coup : mat (M3, -M2) ou centipions (+0.4) ; 0.0 sans valeur.
    private static string EvalTextOf(int? cp, int? mate)
    {
        if (mate is int m)
            return m <= 0 ? "-M" + Math.Abs(m) : "M" + m;
        if (cp is not int c)
            return "0.0";
        // For example, 37 gives "+0.4" and -250 gives "-2.5".
        double pions = c / 100.0;
        return (pions >= 0 ? "+" : "") + pions.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Base de l'évaluation en cours : la position affichée pendant une exploration,
    /// sinon la case examinée ou son parent selon la revue (cf. EnginePosition) ;
    /// sans case, le FEN de départ.
    /// </summary>
    private string EvaluationBaseFen =>
        EnginePosition.BaseFen(Exploring ? DisplayFen : null, ReviewSelected,
            _currentNode?.Parent?.Fen, _currentNode?.Fen, _startFen);

    private void LogEvalTrace(string line)
    {
        // Tracing stops silently past 400,000 characters or when off.
        if (!_evalTraceOn || _evalTrace.Length > 400_000)
            return;
        _evalTrace.AppendLine(line);
    }

    /// <summary>
    /// Journalise la position portée par une ligne de rang 1 du moteur (une fois par
    /// position) et indique si elle correspond à la position affichée.
    /// </summary>
    private void LogEvalLine(string fen, int rank, string evalText, IReadOnlyList<string> moves)
    {
        if (!_evalTraceOn || rank != 1)
            return;
        // Each rank-1 position is logged once; repeats of the same FEN are skipped.
        if (_lastLineFen.TryGetValue(rank, out var precedente) && precedente == fen)
            return;
        _lastLineFen[rank] = fen;
        string affichage = DisplayFen;
        LogEvalTrace($"  REÇU     rang={rank} éval={evalText} fen={fen}");
        LogEvalTrace("           premiers coups : " + string.Join(" ", moves.Take(4)));
        LogEvalTrace("           position affichée : " + affichage);
        LogEvalTrace(fen == affichage ? "           >>> ACCORD : les lignes parlent de la position affichée"
            : "           >>> DÉSACCORD : les lignes parlent d'une AUTRE position");
    }

    // Script « <ply>[|attente] » : se place à la case, suit les lignes reçues du
    // moteur puis écrit la trace.
    private async System.Threading.Tasks.Task DumpEvalFollow(string script, string path)
    {
        var parts = script.Split('|');
        int ply = int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
        StartEvalTrace("DallenexTest-evalfollow.txt");
        LogEvalTrace("--- script : " + script + " ---");
        GoTo(ply);
        await System.Threading.Tasks.Task.Delay(1500).ConfigureAwait(true);
        LogEvalTrace("départ : case examinée ply=" + (_currentNode?.Ply.ToString() ?? "racine")
            + " fen=" + (_currentNode?.Fen ?? _startFen));
        await System.Threading.Tasks.Task.Delay(2500).ConfigureAwait(true);
        LogEvalTrace("case examinée (inchangée) : ply=" + (_currentNode?.Ply.ToString() ?? "racine"));
        // The optional second part adds extra wait in milliseconds; zero, negative or unreadable
        // values add none.
        if (parts.Length > 1 && int.TryParse(parts[1], out int ajout) && ajout > 0)
        {
            await System.Threading.Tasks.Task.Delay(ajout).ConfigureAwait(true);
            LogEvalTrace("assez pris des cases, %ge est matie que = meme lot tous et partagé coup disponible le match donné card");
        }
        try { await System.IO.File.WriteAllTextAsync(path, _evalTrace.ToString(), default); } catch { }
        // Tracing is switched off once the file is written, so later lines are no longer
        // collected.
        _evalTraceOn = false;
    }

    /// <summary>
    /// Base Lichess de l'explorateur pour une source, null pour les autres sources.
    /// </summary>
    private static string? LichessDatabaseOf(string source) => source switch
    {
        SourceLichessMasters => "masters",
        SourceLichessAllPlayers => "lichess",
        _ => null,
    };

    private void WireExplorer()
    {
        Explorer.IsCollapsed = AppSettings.Current.ExplorerCollapsed;
        Explorer.ClipToBounds = true;
        ToolbarVM.ExplorerVisible = !Explorer.IsCollapsed;
        Explorer.CollapsedChanged += c =>
        {
            AppSettings.Current.ExplorerCollapsed = c;
            ToolbarVM.ExplorerVisible = !c;
            ApplyExplorerCollapseLayout();
            RefreshExplorer();
        };
        // Coup choisi dans le tableau : joué comme sur l'échiquier.
        Explorer.MoveClicked += san => _ = PlayExplorerMoveAsync(san);
        Explorer.SearchPositionRequested += () =>
            MainWindow.Instance?.RechercherCettePosition(CurrentFen);
        // Sources proposées, la source courante cochée.
        Explorer.SetSourceOptions(ExplorerPanel.DefaultSources, _explorerSource);
        Explorer.SourceSelected += id =>
        {
            // Picking the source already in use does nothing, so the request is not repeated.
            if (id == _explorerSource) return;
            _explorerSource = id;
            AppSettings.Current.ExplorerSource = id;
            Explorer.SetSourceOptions(ExplorerPanel.DefaultSources, id);
            MettreAJourPerimetreEtudes();
            // Clearing the key forces the next refresh to fetch, even for the same position.
            _explorerKey = null;        // nouvelle source : la requête est relancée
            RefreshExplorer();
        };
        BrancherSourcesExplorateur();
        Services.LibraryService.Store.IndexRebuildStateChanged += OnIndexRebuildStateChanged;
        // No saved source (first run) or one this build does not know: the library, which the
        // source label already shows for anything it does not name.
        _explorerSource = AppSettings.Current.ExplorerSource is SourceStudies or SourceLichessMasters
            or SourceLichessAllPlayers or SourceLibrary
            ? AppSettings.Current.ExplorerSource
            : SourceLibrary;
        // A missing or malformed folder id in settings gives null.
        _explorerStudyFolder = Guid.TryParse(AppSettings.Current.ExplorerStudyFolder, out var folderId)
            ? folderId : null;
        // The options are set again after loading the saved source, so the saved one shows as
        // checked.
        Explorer.SetSourceOptions(ExplorerPanel.DefaultSources, _explorerSource);
        MettreAJourPerimetreEtudes();
        RefreshExplorer();
    }
}
