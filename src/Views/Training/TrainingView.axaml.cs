using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views.Settings;

namespace Dallenex.Windows.Views.Training;

public partial class TrainingView : UserControl
{
    // ── arbre des coups joués
    //
    // Bouton « Afficher les coups joués » : c'est lui qui ouvre la liste des coups
    // joués en cours. Le volet n'est visible que s'il est ouvert et qu'un coup a
    // été joué.
    private void ApplyTree(TrainingState s)
    {
        TreeToggleLabel.Text = _showTree
            ? Loc.T("Entrainement.MasquerCoupsJoues")
            : Loc.T("Entrainement.AfficherCoupsJoues");
        // ▾ replié / ▸ déplié : le sens de la flèche doit décrire l'état, pas l'action.
        TreeToggleGlyph.Text = _showTree ? "▾" : "▸";

        bool vide = s.PlayedSans.Count == 0;
        PlayedMoves.IsVisible = _showTree && !vide;
        PlayedMovesEmpty.IsVisible = _showTree && vide;

        // Les jetons ne dépendent que de la séquence jouée : on ne reconstruit la
        // liste que si elle a changé.
        string sig = vide ? "∅" : SignatureCoupsJoues(s);
        // The token list is rebuilt only when the signature changes, so repeated state updates
        // keep the same ItemsSource and its rendering.
        if (sig == _signatureCoupsJoues) return;
        _signatureCoupsJoues = sig;
        PlayedMoves.ItemsSource = vide ? null : JetonsCoupsJoues(s);
    }

    /// <summary>Signature (camp au trait, séquence des coups joués) sous laquelle les
    /// jetons ne changent pas. <see cref="CoupJoueAffiche"/> porte une FEN et deux
    /// cases : elles entrent dans la signature avec le SAN.</summary>
    private static string SignatureCoupsJoues(TrainingState s)
    {
        // The active colour is part of the signature because it sets Retourne on every token;
        // switching sides with the same moves must still rebuild.
        var sb = new StringBuilder(128).Append(s.ActiveColor).Append('\n');
        for (int i = 0; i < s.PlayedSans.Count; i++)
        {
            // PlayedLine may be shorter than PlayedSans; SAN entries past its end get null FEN and
            // squares instead of an out-of-range read.
            var pas = i < s.PlayedLine.Count ? s.PlayedLine[i] : null;
            sb.Append(s.PlayedSans[i]).Append('|').Append(pas?.Fen).Append('|')
              .Append(pas?.From).Append('|').Append(pas?.To).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Jetons d'une séquence jouée (<see cref="CoupJoueAffiche"/>). La numérotation
    /// ne se prépare pas ici : c'est <see cref="CoupJoueAffiche.Numero"/> qui la tire.</summary>
    private static IReadOnlyList<CoupJoueAffiche> JetonsCoupsJoues(TrainingState s)
    {
        bool retourne = s.ActiveColor == TrainedSide.Black;
        var liste = new List<CoupJoueAffiche>(s.PlayedSans.Count);
        for (int i = 0; i < s.PlayedSans.Count; i++)
        {
            var pas = i < s.PlayedLine.Count ? s.PlayedLine[i] : null;
            liste.Add(new CoupJoueAffiche
            {
                San = s.PlayedSans[i], Fen = pas?.Fen ?? "", From = pas?.From, To = pas?.To,
                Retourne = retourne, EstDernier = i == s.PlayedSans.Count - 1,
            });
        }
        return liste;
    }

    // ── interactions

    /// <summary>Liste des exercices ratés ; le panneau n'apparaît que s'il y en a.</summary>
    public void SetMisses(IReadOnlyList<ExerciceRate> rates)
    {
        MissesPanel.IsVisible = rates.Count > 0;
        MissesList.ItemsSource = rates;
    }


    private void ApplySummary(TrainingState s)
    {
        // The seal icon means no line failed; any failed line shows the other icon.
        bool vainqueur = s.FailedLineCount == 0;
        SummarySealIcon.IsVisible = vainqueur;
        SummaryCapIcon.IsVisible = !vainqueur;
        StatLines.Text = s.TotalLines.ToString();
        StatSeen.Text = s.CardsSeen.ToString();
        StatCorrect.Text = s.CardsCorrect.ToString();
        // The cast to int truncates toward zero, so 87.9 is shown as "87 %".
        StatAccuracy.Text = $"{(int)s.Accuracy} %";
        StatFailed.Text = s.FailedLineCount.ToString();
    }

    // ── verdict de la ligne

    /// <summary>
    /// Sous le plateau : le verdict de la ligne avec son évaluation. La couleur dit ce
    /// que la ligne rapporte (vert gagnant, vert atténué meilleur, ambre moins bon,
    /// rouge perdant). Sans verdict, la première ligne du moteur s'affiche en neutre,
    /// rapportée au camp entraîné.
    /// </summary>
    private void ApplyLineVerdict(TrainingState s)
    {
        var ligne = s.LineVerdict;
        if (ligne == null)
        {
            // With no verdict, the card is shown only while the engine has at least one line;
            // otherwise it is hidden.
            var moteur = s.EngineLines.Count > 0 ? s.EngineLines[0] : null;
            LineVerdictCard.IsVisible = moteur != null;
            if (moteur == null) return;
            LineVerdictScore.Text = EvalPourLeCampEntraine(moteur.EvalText, s.ActiveColor);
            LineVerdictScore.Foreground = Token("TextPrimary");
            LineVerdictLabel.Text = "";
            // Neutral fallback: a faint muted background, no outcome label and no punishment
            // marker.
            LineVerdictCard.Background = Fade(Token("TextMuted"), 0.08);
            LineVerdictPov.Text = Loc.T("Entrainement.PointDeVue") + " " +
                (s.ActiveColor == TrainedSide.White ? Loc.T("Entrainement.Blancs") : Loc.T("Entrainement.Noirs"));
            LineVerdictPunish.IsVisible = false;
            return;
        }
        LineVerdictCard.IsVisible = true;

        // Outcome strings outside the four known values are drawn in muted colour, and their label
        // key is still looked up from the raw value.
        IBrush couleur = ligne.Outcome switch
        {
            "winning" => Token("Success"),
            "better"  => Fade(Token("Success"), 0.75),
            "worse"   => Token("Warning"),
            "losing"  => Token("Error"),
            _         => Token("TextMuted"),
        };
        LineVerdictScore.Text = FormatPawns(ligne.Cp, ligne.Mate);
        LineVerdictScore.Foreground = couleur;
        LineVerdictLabel.Text = "(" + Loc.T("Entrainement.Issue." + ligne.Outcome) + ")";
        LineVerdictCard.Background = Fade(couleur, 0.10);
        LineVerdictPov.Text = Loc.T("Entrainement.PointDeVue") + " " +
            (s.ActiveColor == TrainedSide.White ? Loc.T("Entrainement.Blancs") : Loc.T("Entrainement.Noirs"));
        LineVerdictPunish.IsVisible = ligne.TeachesPunishment;
    }

    /// <summary>Évaluation (vue des Blancs) rapportée au camp
    /// entraîné : sous les noirs, le positif de la vue Blancs devient le négatif.</summary>
    private static string EvalPourLeCampEntraine(string vuBlancs, TrainedSide camp)
    {
        if (camp == TrainedSide.White) return vuBlancs;
        // Only the sign is flipped: "-0.8" becomes "+0.8" and "+1.2" becomes "-1.2"; text with no
        // leading sign, such as a mate written another way, is returned unchanged.
        if (vuBlancs.StartsWith('-')) return "+" + vuBlancs[1..];
        if (vuBlancs.StartsWith('+')) return "-" + vuBlancs[1..];
        return vuBlancs;
    }

    /// <summary>Évaluation « cp → pions » / « mat » mise en forme par <see cref="EvalFormat.Pions"/>.</summary>
    private static string FormatPawns(double? cp, int? mate)
        => EvalFormat.Pions(cp, mate);

    // ── retour sur le coup joué

    /// <summary>Masque de retour sur le coup : pastille colorée, message et commentaire.
    /// Masqué pendant un parcours pas à pas.</summary>
    private void ApplyFeedback(TrainingFeedback? f)
    {
        // La pause se termine (coup suivant / idle) : le masque s'estompe au lieu
        // de disparaître net.
        if (f == null)
        {
            // Fading out only when the mask is visible and still opaque keeps a second null
            // feedback from restarting the hide timer.
            if (FeedbackOverlay.IsVisible && FeedbackOverlay.Opacity > 0)
            {
                FeedbackOverlay.Opacity = 0;
                _feedbackHide.Start();
            }
            return;
        }
        _feedbackHide.Stop();
        // Feedback that arrives during a step-by-step walk is stored but kept hidden, so it does
        // not cover the walk.
        FeedbackOverlay.IsVisible = _reviewStep == null;
        FeedbackOverlay.Opacity = 1;

        // Four colours: an alternative move gives accent (correct) or warning, otherwise success
        // or error.
        IBrush marque = f.Alternative != null
            ? (f.Correct ? Token("Accent") : Token("Warning"))
            : (f.Correct ? Token("Success") : Token("Error"));
        FeedbackDisc.Fill = marque;
        FeedbackOverlay.BorderBrush = Fade(marque, 0.5);
        FeedbackGlyphOk.IsVisible = f.Correct;
        FeedbackGlyphKo.IsVisible = !f.Correct;

        string message = f.Alternative != null
            ? f.Alternative.Message
            : (f.Correct ? Loc.T("Entrainement.Correct2")
                : (!string.IsNullOrEmpty(f.ExpectedSan) ? "Attendu : " + f.ExpectedSan : Loc.T("Entrainement.RateChercheEncore")));
        FeedbackTitle.Text = message;
        FeedbackTitle.IsVisible = message.Length > 0;

        FeedbackComment.Text = f.Comment ?? "";
        FeedbackComment.IsVisible = !string.IsNullOrEmpty(f.Comment);

        FeedbackReplay.IsVisible = f.RequiresReplay;
    }

    // ── parcours de la réfutation

    /// <summary>Ouvre le parcours pas à pas de la réfutation de l'état courant, depuis la
    /// position de départ de la ligne.</summary>
    private void StartReview()
    {
        // With an empty refutation nothing opens, so _reviewStep stays null and the review keys
        // stay inactive.
        if (_state.ReviewLine.Count == 0) return;
        _essais.Clear();
        _reviewTrack = _state.ReviewLine;
        _reviewTrackStartFen = _state.ReviewStartFen;
        // A refutation walk is not an engine line, so the rank is cleared and the grid marks no
        // move.
        _reviewEngineRank = null;
        _reviewStep = 0;
        ApplyReview();
    }

    /// <summary>Un chemin sur le plateau, parcouru pas à pas depuis <paramref name="startFen"/>.
    /// <paramref name="engineRank"/> ouvre le chemin d'une ligne du moteur : la grille du
    /// moteur marque alors le coup courant.</summary>
    public void ShowReviewTrack(IReadOnlyList<TrainingReviewStep> steps, string? startFen, int? engineRank = null)
    {
        if (steps == null || steps.Count == 0) return;
        _essais.Clear();
        _reviewTrack = steps;
        _reviewTrackStartFen = startFen;
        _reviewEngineRank = engineRank;
        _reviewStep = 0;
        ApplyReview();
        // la grille projette le même chemin en entier : ses coups apparaissent et son
        // en-tête prend la ligne d'origine
        ApplyEngine(_state);
    }

    /// <summary>Passe à la ligne du moteur voisine (<paramref name="direction"/> = +1 / -1,
    /// en boucle) de celle qui est parcourue. Sans ligne du moteur parcourue, rien ne se
    /// passe.</summary>
    private void CycleEngineReview(int direction)
    {
        if (_reviewEngineRank is not { } rang) return;
        var lignes = _state.EngineLines;
        if (lignes.Count <= 1) return;                      // rien vers quoi basculer

        // If the walked rank is no longer among the engine lines, index stays 0 and cycling starts
        // from the first line instead of failing.
        int index = 0;
        for (int i = 0; i < lignes.Count; i++)
            if (lignes[i].Rank == rang) index = i;
        // Double modulo keeps the index in range when direction is -1: with 3 lines and index 0,
        // (0 - 1) % 3 is -1 in C#, and (-1 + 3) % 3 gives 2, so stepping back from the first line
        // wraps to the last.
        int cible = ((index + direction) % lignes.Count + lignes.Count) % lignes.Count;

        // The view only announces the chosen rank; opening that line's path is left to whoever
        // handles EngineLineChosen, which may call ShowReviewTrack with the new rank.
        EngineLineChosen?.Invoke(lignes[cible].Rank);
    }

    // ── essais de position libres

    private void OnProbeUndoClick(object? sender, RoutedEventArgs e) => RepriseEssai();
    private void OnProbeClearClick(object? sender, RoutedEventArgs e) => EffacerEssais();

    /// <summary>Un parcours pas à pas est-il ouvert ?</summary>
    public bool EnRevue => _reviewStep is not null;

    /// <summary>Masque de pause entre deux lignes ; il s'efface pendant un parcours.</summary>
    private void ApplyTransition(TrainingLineTransition? t)
    {
        TransitionOverlay.DataContext = t;
        TransitionOverlay.IsVisible = t != null && _reviewStep == null;
    }

    /// <summary>Des coups joués sur le plateau à la place d'un coup du parcours ?</summary>
    public bool EnEssai
        => _essais.Count > 0;

    /// <summary>FEN affichée sur le plateau — en essai le dernier coup tenté, en parcours le
    /// coup courant, au repos une chaîne vide.</summary>
    public string? PositionAffichee
        => _essais.Count > 0 ? _essais[^1].Fen
         : _reviewStep is { } pas ? (pas == 0 ? _reviewTrackStartFen : _reviewTrack[pas - 1].Fen)
         : "";

    /// <summary>Jouer un coup libre à la place du parcours ; sans parcours ouvert, rien
    /// ne se passe.</summary>
    public void AjouterEssai(TrainingReviewStep pas)
    {
        // Probes are accepted only while a walk is open, since they replace one of its moves.
        if (_reviewStep is null) return;
        _essais.Add(pas);
        ApplyReview();
    }

    /// <summary>Un essai en arrière — <c>Esc</c>. Sans essai sur la
    /// table, le clavier retombe sur la fermeture du parcours
    /// (<see cref="EndReview"/>).</summary>
    public void RepriseEssai()
    {
        if (_essais.Count == 0) return;
        _essais.RemoveAt(_essais.Count - 1);
        ApplyReview();
    }

    /// <summary>Effacer tous les essais : la flèche ↻ du bandeau.</summary>
    public void EffacerEssais()
    {
        if (_essais.Count == 0) return;
        _essais.Clear();
        ApplyReview();
    }

    private void StepReview(int direction)
    {
        if (_reviewStep is not { } pas) return;
        // « vers l'arrière » commence par défaire l'essai en cours
        if (direction < 0 && _essais.Count > 0) { RepriseEssai(); return; }
        // Moving forward drops every probe, because they branched from the previous step and would
        // not match the new one.
        _essais.Clear();
        // The step is clamped to 0 through Count, where Count means the last move has been played;
        // the buttons and the counter use the same range.
        _reviewStep = Math.Min(_reviewTrack.Count,
            Math.Max(0, pas + direction));
        ApplyReview();
    }

    private void EndReview()
    {
        if (_reviewStep is null) return;
        _essais.Clear();
        _reviewStep = null;
        _reviewEngineRank = null;
        // Resetting the path to an empty array keeps PositionAffichee and ApplyReview from reading
        // the track that was just closed.
        _reviewTrack = System.Array.Empty<TrainingReviewStep>();
        ReviewOverlay.IsVisible = false;
        ProbeBar.IsVisible = false;
        ReviewClosed?.Invoke();
        // le masque de pause (coup suivant, confiance) repasse sur les mains
        ApplyTransition(_state.LineTransition);
        // la grille revient au moteur : elle repasse aux lignes de la position
        ApplyEngine(_state);
    }

    /// <summary>
    /// L'en-tête et la liste des coups du parcours : le compte « coup n sur m »,
    /// <c>‹</c> bloqué au début et <c>›</c> bloqué au dernier coup. À chaque pas, le
    /// plateau passe à la position qui suit le coup courant (ou le dernier essai).
    /// </summary>
    private void ApplyReview()
    {
        if (_reviewStep is not { } pas) return;
        var steps = _reviewTrack;
        ReviewOverlay.IsVisible = true;
        TransitionOverlay.IsVisible = false;
        FeedbackOverlay.IsVisible = false;
        ReviewCounter.Text = string.Format(Loc.T("Entrainement.CoupSurTotal"), pas, steps.Count);
        ReviewPrevButton.IsEnabled = pas > 0;
        ReviewNextButton.IsEnabled = pas < steps.Count;
        var chips = new List<ReviewChip>(steps.Count);
        for (int i = 0; i < steps.Count; i++)
            chips.Add(new ReviewChip { San = Notation.Styled(steps[i].San), EstJoue = i + 1 == pas });
        ReviewMoves.ItemsSource = chips;
        // la grille montre le déroulé qu'on est en train de regarder : même pas
        if (_reviewEngineRank is not null) ApplyEngine(_state);

        ProbeBar.IsVisible = _essais.Count > 0;
        ProbeText.Text = string.Format(
            Loc.T("Entrainement.EssaiN"), string.Join(" ", _essais.Select(x => Notation.Styled(x.San))));

        // A probe move takes precedence over the walked path; otherwise step 0 shows the start FEN
        // and step n shows the position after move n, read from entry n - 1.
        string? fen = (_essais.Count > 0 ? _essais[^1] : null)?.Fen
            ?? (pas == 0 ? _reviewTrackStartFen : steps[pas - 1].Fen);
        string? from = (_essais.Count > 0 ? _essais[^1] : null)?.From ?? (pas == 0 ? null : steps[pas - 1].From);
        string? to = (_essais.Count > 0 ? _essais[^1] : null)?.To ?? (pas == 0 ? null : steps[pas - 1].To);
        // A null or empty FEN (no start FEN at step 0) leaves the board as it is rather than
        // asking for an empty position.
        if (!string.IsNullOrEmpty(fen))
            ReviewPositionRequested?.Invoke(fen, from, to);
    }

    private void ApplyEngine(TrainingState s)
    {
        // The engine panel appears only during a line transition; hiding it also clears the
        // signature so the next display rebuilds.
        bool visible = s.LineTransition != null;
        EnginePanel.IsVisible = visible;
        if (!visible)
        {
            EngineLines.ItemsSource = null;
            _signatureMoteur = null;
            return;
        }

        bool calcule = s.EngineLines.Count > 0;
        EngineSearching.IsVisible  = !calcule;
        EngineLines.IsVisible      = calcule;
        EngineHint.IsVisible       = calcule;
        // Depth 0 means no depth is known yet, so the depth label stays hidden.
        EngineDepth.IsVisible      = calcule && s.EngineDepth > 0;
        EngineDepth.Text = string.Format(Loc.T("Entrainement.ProfondeurN"), s.EngineDepth);

        // Le coup marqué du parcours d'une ligne dépend du pas du parcours courant :
        // la signature suit les deux, sans quoi la grille garderait l'un périmé.
        string sig = SignatureMoteur(s, _reviewEngineRank, _reviewStep);
        if (sig == _signatureMoteur) return;
        _signatureMoteur = sig;

        EngineLines.ItemsSource = s.EngineLines.Select(l =>
        {
            bool deroulee = _reviewEngineRank == l.Rank;
            // Only the walked line gets a marked move; chip i is marked when i + 1 equals the
            // step, so step 0 (the start position) marks nothing and step 3 marks the third move.
            int pas = deroulee ? _reviewStep ?? 0 : 0;
            return new EngineLineChip
            {
                Rank = l.Rank,
                EvalText = l.EvalText,
                Coups = l.Moves.Take(CoupsMontres).Select((m, i) => new ReviewChip
                {
                    San = Notation.Styled(m),
                    EstJoue = deroulee && i + 1 == pas,
                }).ToList(),
                EstDeroulee = deroulee,
            };
        }).ToList();
    }

    /// <summary>Le moteur : le rang déroulé, le pas de son parcours, l'évaluation, les
    /// coups (tronqués à ce qui se montre).</summary>
    private static string SignatureMoteur(TrainingState s, int? rangDeroule, int? pas)
    {
        // Moves beyond CoupsMontres are left out of the signature as they are left out of the
        // chips, so changes past the shown part do not force a rebuild.
        var sb = new StringBuilder(192).Append(rangDeroule).Append('/').Append(pas).Append('\n');
        foreach (var ligne in s.EngineLines)
        {
            sb.Append(ligne.Rank).Append('|').Append(ligne.EvalText).Append('|');
            foreach (var coup in ligne.Moves.Take(CoupsMontres))
                sb.Append(coup).Append(' ');
            sb.Append('\n');
        }
        return sb.ToString();
    }

    private void OnEngineLineClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: EngineLineChip l }) EngineLineChosen?.Invoke(l.Rank);
    }

    // ── handlers ────────────────────────────────────

    private void OnReviewClick(object? sender, RoutedEventArgs e) => StartReview();
    private void OnContinueClick(object? sender, RoutedEventArgs e) => NextRequested?.Invoke();
    private void OnReviewPrevClick(object? sender, RoutedEventArgs e) => StepReview(-1);
    private void OnReviewNextClick(object? sender, RoutedEventArgs e) => StepReview(1);
    private void OnReviewEndClick(object? sender, RoutedEventArgs e) => EndReview();

    private void OnWhiteToggleClick(object? sender, RoutedEventArgs e) => SetChosen(TrainedSide.White);
    private void OnBlackToggleClick(object? sender, RoutedEventArgs e) => SetChosen(TrainedSide.Black);

    private void SetChosen(TrainedSide side)
    {
        ChosenColor          = side;
        WhiteToggle.IsChecked = side == TrainedSide.White;
        BlackToggle.IsChecked = side == TrainedSide.Black;
        ColorLine.Text       = side == TrainedSide.White ? Loc.T("Entrainement.TuJouesBlancs") : Loc.T("Entrainement.TuJouesNoirs");
        ColorDot.Fill        = side == TrainedSide.White ? Brushes.White : Brushes.Black;
    }

    private void OnChangeColorClick(object? sender, RoutedEventArgs e)
    {
        // The colour toggles are only shown or hidden here; the chosen colour stays the same until
        // a toggle is clicked.
        ColorTogglePanel.IsVisible = !ColorTogglePanel.IsVisible;
    }

    /// <summary>Portée choisie pour la série ("repertoire" | "punishments" | "everything").</summary>
    public string Scope { get; private set; } = "everything";

    /// <summary>Toggle « Mélanger » : défaut décoché.</summary>
    public bool Shuffle => ShuffleCheck.IsChecked ?? false;

    /// <summary>Toggle « Inclure les coups non sains » : défaut décoché.</summary>
    public bool IncludeUnsound => IncludeUnsoundCheck.IsChecked ?? false;

    private void OnScopeTheoryClick(object? sender, RoutedEventArgs e) => SetScope("repertoire");
    private void OnScopePunishClick(object? sender, RoutedEventArgs e) => SetScope("punishments");
    private void OnScopeAllClick(object? sender, RoutedEventArgs e)    => SetScope("everything");

    private void SetScope(string scope)
    {
        Scope = scope;
        ScopeTheory.IsChecked  = scope == "repertoire";
        ScopePunish.IsChecked = scope == "punishments";
        ScopeAll.IsChecked    = scope == "everything";
        ApplyScopeExplanation();
    }

    private void OnStartClick(object? sender, RoutedEventArgs e) => StartRequested?.Invoke(ChosenColor);

    private void OnHintClick(object? sender, RoutedEventArgs e) => HintRequested?.Invoke();

    private void OnRetryClick(object? sender, RoutedEventArgs e) => RetryRequested?.Invoke();

    private void OnStopClick(object? sender, RoutedEventArgs e) => StopRequested?.Invoke();

    /// <summary>Déplier/replier la liste des coups joués de la session.</summary>
    private void OnTreeToggleClick(object? sender, RoutedEventArgs e)
    {
        _showTree = !_showTree;
        ApplyTree(_state);
    }

    // ── clavier

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var action = ShortcutResolver.Resolve(e);

        if (_reviewStep is not null) // le parcours pas à pas prime
        {
            switch (action)
            {
                case ShortcutAction.GhostStepBack: StepReview(-1); e.Handled = true; break;
                case ShortcutAction.GhostStepForward: StepReview(1); e.Handled = true; break;
                case ShortcutAction.CycleSiblingsNext: CycleEngineReview(1); e.Handled = true; break;
                case ShortcutAction.CycleSiblingsPrev: CycleEngineReview(-1); e.Handled = true; break;
                // Esc : un essai en arrière d'abord, le parcours lui-même une fois les essais défaits
                case ShortcutAction.ExitMode: if (_essais.Count > 0) RepriseEssai(); else EndReview(); e.Handled = true; break;
            }
            // Keys not used by the walk fall through to the ordinary shortcuts below.
            if (e.Handled) return;
        }

        // Une ligne du moteur ouverte et la pause en cours : les raccourcis de coup jouent
        // la première ligne du moteur.
        if (_state.LineTransition != null && _state.EngineLines.Count > 0
            && action is ShortcutAction.GhostMove1 or ShortcutAction.GhostMove2 or ShortcutAction.GhostMove3)
        {
            EngineLineChosen?.Invoke(_state.EngineLines[0].Rank);
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Enter:
                // Enter moves to the next line during a pause and starts a series from idle; in
                // other phases it does nothing here.
                if (_state.LineTransition != null) { NextRequested?.Invoke(); e.Handled = true; }
                else if (_state.Phase == TrainingPhase.ColorPicker) { StartRequested?.Invoke(ChosenColor); e.Handled = true; }
                break;
            case Key.R:
                if (_state.LineTransition != null && _state.ReviewLine.Count > 0) { StartReview(); e.Handled = true; }
                break;
            case Key.Escape:
                if (_state.Feedback != null) { FeedbackDismissRequested?.Invoke(); e.Handled = true; }
                else { StopRequested?.Invoke(); e.Handled = true; }
                break;
        }
        if (!e.Handled) base.OnKeyDown(e);
    }

    /// <summary>Clic-droit pendant un retour sur le coup : le retour est levé.</summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Only a right click with feedback present is taken; all other presses go to the base
        // handler.
        if (_state.Feedback != null && e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            FeedbackDismissRequested?.Invoke();
            e.Handled = true;
            return;
        }
        base.OnPointerPressed(e);
    }

    // ── helpers ──────────────────────────────────────

    private IBrush Token(string key)
    {
        // A missing or non-brush resource gives Transparent, so a missing theme key hides the
        // colour instead of throwing.
        return this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush b
            ? b
            : Brushes.Transparent;
    }

    /// <summary>Le même jeton à une opacité donnée — fond de carte sur sa couleur d'accent.</summary>
    private static IBrush Fade(IBrush b, double opacity)
        => b is ISolidColorBrush s ? new SolidColorBrush(s.Color, opacity) : b;
}
