using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Training;
using Dallenex.Windows.Chess;

namespace Dallenex.Windows.Views;

/// <summary>
/// Le mode Entraînement : on rejoue les lignes d'une ou plusieurs études
/// jusqu'à ce qu'elles coulent.
///
/// La séance appartient au <see cref="CoreClient"/> propre à l'écran — pas
/// à celui du banc. Une séance, c'est un dialogue : le drill propose, le
/// serveur dispose (coup accepté ou refusé, coup adverse quand la ligne le
/// demande, fin de ligne, bilan).
/// </summary>
public static class TrainingHost
{
    /// <summary>Position de départ, avant que la séance ne pose la sienne.</summary>
    private const string StartFen = "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";

    // Le son du coup joué : mat, échec, prise ou coup simple.
    private static void PlayDrillSound(string? san)
    {
        if (string.IsNullOrEmpty(san)) return;
        // Annotation suffixes are stripped first so "Qh7#!" still ends with '#'; the capture test
        // uses the raw SAN since 'x' is never a suffix.
        var t = san.TrimEnd('!', '?');
        // Priority order: mate over check over capture, so "Bxf7+" plays the check sound.
        SoundService.Shared.Play(t.EndsWith('#') ? SoundEffect.Checkmate
            : t.EndsWith('+') ? SoundEffect.Check
            : san.Contains('x') ? SoundEffect.Capture
            : SoundEffect.Move);
    }

    /// <summary>
    /// Journal d'instrumentation : DALLENEX_TRAINING_TRACE=chemin.
    /// </summary>
    private static readonly string? TracePath = Banc.Variable("DALLENEX_TRAINING_TRACE");

    /// <summary>
    /// Le service ne connaît plus la séance : son instance a changé
    /// entre deux appels.
    /// </summary>
    internal static bool SessionPerdue(Exception ex)
        => ex.Message.Contains("session de drill inconnue", StringComparison.Ordinal);

    private static void Note(string line)
    {
        // Tracing is off unless the variable names a non-empty path; write failures are swallowed
        // so tracing never disturbs the drill.
        if (TracePath is not { Length: > 0 } p) return;
        try { File.AppendAllText(p, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + line + Environment.NewLine); }
        catch { }
    }

    private static void NoteSnapshot(string label, TrainingSnapshot s)
        => Note(label + " état=" + s.State + " fen=" + s.Fen
                + " ligne=" + (s.LinesCompleted + 1) + "/" + s.TotalLines
                + " coups=" + s.CardsCorrect + "/" + s.CardsSeen
                + " précision=" + s.Accuracy.ToString("0") + "%"
                + " àRevoir=" + s.FailedLines + " correction=" + s.AwaitingCorrection
                + (s.Outcome is null ? "" : " verdict=" + s.Outcome)
                + (s.ExpectedSan is null ? "" : " attendu=" + s.ExpectedSan)
                + (s.Opponent is null ? "" : " adverse=" + s.Opponent.San)
                + (s.State == "lineCompleted" ? " reproposée=" + s.WillBeRetried + " dernière=" + s.WasLast : ""));

    /// <summary>
    /// Crée l'écran et son drill. Le contrôle rend la main à son
    /// embarqueur.
    /// </summary>
    public static TrainingView Create(GameWindow window, TrainingRequest request)
    {
        var view = new TrainingView();
        var board = new BoardControl { Fen = StartFen };
        view.Board = board;

        // Un CoreClient à lui : sa séance, son arrêt, son analyse. Le
        // CoreClient du banc n'a pas connaissance de cette séance.
        var client = new CoreClient();
        view.MoteurDeSeance = client;

        var cancel = new CancellationTokenSource();
        TrainingSnapshot? snap = null;  // l'état serveur courant
        // Zero means no open session: every stop call below is skipped when session is 0.
        int session = 0;  // id de session — 0 : pas de séance ouverte
        int hintLevel = 0;  // indices du cran courant : l'état des boutons
        var rates = new Dictionary<Guid, (string Title, bool Revealed)>();  // cahier du bilan de séance
        // Set on the first finished state so PushState, which runs many times while finished,
        // appends only one summary record.
        bool bilanConsigne = false;  // une séance n'inscrit qu'UN carnet
        TrainingFeedback? feedback = null;
        // Never reset within the screen: once any line verdict has arrived the tree analysis stays
        // flagged.
        bool hasTreeAnalysis = false; // posé dès qu'un verdict de ligne est arrivé
        TrainingLineTransition? transition = null;  // ligne terminée : on repasse à la suivante ou non
        var chosen = TrainedSide.White;
        bool busy = false;  // un appel en cours (le drill est une alternance stricte)
        CancellationTokenSource? feedbackClear = null;  // retombée du feedback
        CancellationTokenSource? opponentDelay = null;  // l'auto-coup adverse attendu
        // Le moteur : la position qu'il regarde, et ses meilleures lignes,
        // une par rang. Arrêté dès que la ligne n'est plus finie.
        var moteurLignes = new SortedDictionary<int, TrainingEngineLine>();
        string moteurFen = "";
        int moteurProfondeur = 0;
        // Une rafale d'analyse ne refait pas l'écran à chaque ligne reçue.
        var pushMoteur = new Coalesceur(PushState, Coalesceur.FenetreMoteur, true,
            () => cancel.IsCancellationRequested);

        // Les promotions : le picker demande la pièce, le coup part ensuite.
        board.Flipped = false;
        (string From, string To)? promotionEnAttente = null;
        board.PromotionPicked += async (_, ev) =>
        {
            // A picked piece with no move waiting (e.g. after cancel) is ignored.
            if (promotionEnAttente is not { } attente) return;
            // Cleared before the await so the picker closes and the pending pair cannot be reused
            // by a second pick.
            FermerChoixPromotion();
            try { await Soumettre(attente.From, attente.To, char.ToLowerInvariant(ev.Kind)); }
            catch { /* le feedback est signalé à l'intérieur */ }
        };
        board.PromotionCancelled += (_, _) => FermerChoixPromotion();
        void FermerChoixPromotion()
        {
            promotionEnAttente = null;
            board.PromotionSquare = null;
            board.PromotionColor = '\0';
            // The dropped piece returns to its square because the move has not been accepted yet;
            // the server's FEN will place it if it is.
            board.RevokePendingMove();  // la pièce reprend sa place — le coup n'a pas eu lieu
        }

        // La surimpression : la case de départ et ses cibles.
        void ClearOverlay()
        {
            board.SelectedSquare = null;
            board.LegalTargets = null;
        }
        void SetOverlay(string? from, string? to)
        {
            board.SelectedSquare = from;
            board.LegalTargets = to is null ? null : new[] { to };
        }

        // L'état serveur → l'échiquier.
        void PoseEcran(TrainingSnapshot s)
        {
            board.Fen = s.Fen;
            board.LastMoveFrom = s.LastFrom;
            board.LastMoveTo = s.LastTo;
            board.Flipped = s.TrainedColor == TrainedSide.Black;
            board.MoveGesturesEnabled = s.State == "userToMove";
        }

        // La retombée du feedback : plus longue quand il y a un
        // commentaire à lire.
        void RepoussePanneau()
        {
            feedbackClear?.Cancel();
            // Each run owns its token; a newer call cancels the older one, so only the last
            // scheduled fade can clear the feedback.
            var own = feedbackClear = new CancellationTokenSource();
            var commented = !string.IsNullOrEmpty(feedback?.Comment);
            // 3.5 s when there is a comment to read, 1.4 s otherwise.
            int delay = commented ? 3500 : 1400;
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(delay, own.Token); }
                catch { return; }
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Checked again on the UI thread: cancellation may land between the delay
                    // ending and this callback running.
                    if (own.IsCancellationRequested) return;
                    feedback = null;
                    PushState();
                });
            });
        }

        // Adopter un état servi par le cœur.
        void Adopte(TrainingSnapshot s, bool fromMove = false)
        {
            NoteSnapshot(Loc.T("Entrainement.Etat"), s);
            snap = s;
            session = s.Session;
            PoseEcran(s);
            // A transition exists only in lineCompleted; every other state clears it.
            transition = s.State == "lineCompleted"
                ? new TrainingLineTransition(s.WillBeRetried, s.WasLast) : null;
            if (transition is not null)
            {
                // Ligne finie : retombée coupée net et le moteur qui regarde
                // la position finale.
                feedbackClear?.Cancel();
                feedback = null;
                ClearOverlay();
                // Engine lines are shown only after a finished line; in any other state the
                // analysis is stopped and its lines dropped.
                AdopterLeMoteurSurLaPosition(s);
            }
            else
            {
                ArreterMoteur();
            }
            if (!fromMove) ClearOverlay();
            PushState();

            // L'adversaire joue seul son coup, un instant plus tard.
            if (s.State == "opponentToMove" && s.Opponent is { } adverse)
                DemanderAutoCoup(adverse);
        }

        // Le service ne connaît plus la séance : retour au choix du camp.
        bool GererSessionPerdue(Exception ex)
        {
            if (!SessionPerdue(ex)) return false;
            Journal.Ecrire("drill", "session perdue avec le service — retour au choix du camp");
            Note("SESSION PERDUE — le service ne la connaît plus, retour au choix du camp");
            // Called from worker threads, so the reset is posted to the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                ToastCenter.Warning(Loc.T("Entrainement.RevisionPerdue"));
                RetourAuChoix();
            });
            return true;
        }

        // Le retour au choix du camp — la séance n'est plus, l'écran
        // retrouve son départ.
        void RetourAuChoix()
        {
            opponentDelay?.Cancel();
            feedbackClear?.Cancel();
            snap = null; session = 0; hintLevel = 0; feedback = null; transition = null;
            board.Fen = StartFen;
            board.LastMoveFrom = board.LastMoveTo = null;
            board.MoveGesturesEnabled = false;
            ClearOverlay();
            PushState();
        }

        // L'adversaire joue seul le coup du livre, 700 ms plus tard.
        void DemanderAutoCoup(TrainingOpponentMove move)
        {
            opponentDelay?.Cancel();
            // Same ownership scheme as the feedback fade: a newer request, retry, stop or lost
            // session cancels this one.
            var own = opponentDelay = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(700, own.Token); } catch { return; }
                TrainingSnapshot next;
                try
                {
                    // Uses the session field as read after the 700 ms wait, not as it was when
                    // scheduled.
                    next = await client.TrainingOpponentAsync(session, cancel.Token);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    if (GererSessionPerdue(ex)) return;
                    ToastCenter.Error(Loc.T("Entrainement.EntrainementInterrompu") + ex.Message);
                    return;
                }
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // A retry or stop during the network call makes the reply stale; it is dropped
                    // without sound or state change.
                    if (own.IsCancellationRequested) return;
                    Note("coup adverse auto-joué : " + move.San
                         + " (" + move.From + "→" + move.To + ")");
                    PlayDrillSound(move.San);
                    Adopte(next);
                });
            });
        }

        void EffacerIndice()
        {
            if (hintLevel == 0) return;
            hintLevel = 0;
            ClearOverlay();
            PushState();
        }

        // Le moteur s'arrête : lignes vidées, pour qu'une autre position
        // n'affiche pas celles de la précédente.
        void ArreterMoteur()
        {
            moteurLignes.Clear();
            moteurProfondeur = 0;
            moteurFen = "";
            pushMoteur.Reinitialiser();
        }

        void ReponseLineReceived(string fen, int rang, string eval, IReadOnlyList<string> coups)
        {
            // Lines for any position other than the one currently analysed are dropped, both here
            // and again on the UI thread since moteurFen may change in between.
            if (moteurFen.Length == 0 || fen != moteurFen) return;
            var liste = coups.ToList();
            // Depth is read off the client at receipt time, before the hop to the UI thread.
            int profondeur = client.EvaluateDepth;
            Dispatcher.UIThread.Post(() =>
            {
                if (fen != moteurFen) return;
                moteurProfondeur = profondeur;
                // Une carte par rang : une plus profonde remplace la précédente.
                moteurLignes[rang] = new TrainingEngineLine(rang, eval, liste);
                pushMoteur.Demander();
            });
        }

        // Le moteur regarde la position d'une ligne finie.
        void AdopterLeMoteurSurLaPosition(TrainingSnapshot s)
        {
            if (s.State != "lineCompleted") return;
            AnalyserDepuis(s.Fen);
        }

        // Relance l'analyse en fond sur une position.
        void AnalyserDepuis(string fen)
        {
            // Asking for the position already analysed does nothing, so reopening the same review
            // position does not restart the search.
            if (string.IsNullOrEmpty(fen) || fen == moteurFen) return;
            moteurLignes.Clear();
            moteurProfondeur = 0;
            moteurFen = fen;
            pushMoteur.Reinitialiser();
            PushState();
            _ = Task.Run(async () =>
            {
                // Three lines, depth 18.
                try { await client.EvaluateAsync(fen, 3, 18); }
                catch { /* l'analyse reste muette */ }
            });
        }

        // Un coup joué sur la position de la review : résolu parmi les coups
        // légaux, puis ajouté comme essai.
        async Task TentativeCoup(string from, string to)
        {
            var fen = view.PositionAffichee;
            if (string.IsNullOrEmpty(fen)) return;
            IReadOnlyList<LegalMove> legal;
            try { legal = await client.LegalMovesAsync(fen, cancel.Token); }
            catch { return; }
            LegalMove? choisi = null;
            foreach (var m in legal)
            {
                // Only the plain or queen-promotion version is taken, so a review promotion always
                // becomes a queen.
                if (m.From == from && m.To == to && (m.Promotion is null or "q"))
                {
                    choisi = m;
                    break;
                }
            }
            if (choisi is null) return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Entre deux clics, la page a quitté sa review : la
                // tentative ne doit pas se faire rendre par-derrière.
                if (!view.EnRevue) return;
                view.AjouterEssai(new TrainingReviewStep(choisi.San, choisi.Fen, choisi.From, choisi.To, null));
            });
        }

        // Aperçu d'une ligne du moteur (clic sur une carte en fin de ligne).
        void EssayerLigneMoteur(int rang)
        {
            // Previews are allowed only on a finished line; the FEN is captured to detect a later
            // change.
            if (snap is not { State: "lineCompleted" } s) return;
            if (!moteurLignes.TryGetValue(rang, out var ligne)) return;
            var depuis = s.Fen;
            var sans = ligne.Moves;
            _ = Task.Run(async () =>
            {
                IReadOnlyList<LineStep> pas;
                try { pas = await client.ExpandLineAsync(depuis, sans, cancel.Token); }
                catch { return; }
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Entre-temps, la ligne a changé : rien.
                    if (snap is not { State: "lineCompleted" } maintenant || maintenant.Fen != depuis) return;
                    var steps = new List<TrainingReviewStep>(pas.Count);
                    // Bounded by both lists in case the expansion returns fewer steps than moves.
                    for (int i = 0; i < pas.Count && i < ligne.Moves.Count; i++)
                        steps.Add(new TrainingReviewStep(
                            ligne.Moves[i],      // SAN du moteur
                            pas[i].Fen,           // FEN cumul
                            pas[i].From ?? "",    // case départ
                            pas[i].To ?? "",      // case arrivée
                            null));
                    view.ShowReviewTrack(steps, depuis, rang);
                });
            });
        }

        // Les cibles légales de la pièce de la case.
        async Task DemanderQueFaireDe(string square)
        {
            // Targets are only shown on the user's turn; any error just removes the overlay.
            if (snap is not { State: "userToMove" } qnow) return;
            try
            {
                var targets = (await client.LegalMovesAsync(qnow.Fen, cancel.Token))
                    .Where(m => m.From == square).Select(m => m.To).Distinct().ToList();
                if (targets.Count == 0) { ClearOverlay(); return; }
                board.SelectedSquare = square;
                board.LegalTargets = targets;
            }
            catch { ClearOverlay(); }
        }

        // Le coup joué, soumis au serveur qui tranche. La promotion doit
        // être choisie AVANT : rend vrai quand le picker attend la pièce.
        async Task<bool> Soumettre(string from, string to, char? promotion = null)
        {
            // Drill calls strictly alternate: a second gesture while a move is in flight is
            // refused here rather than queued, and the flag is always lowered in the finally
            // below, promotion pause included.
            if (busy) return false;
            if (snap is not { State: "userToMove" } avant) return false;
            busy = true;
            ClearOverlay();
            Note("SOURIS : coup soumis " + from + "→" + to);
            try
            {
                if (promotion is null)
                {
                    var legal = await client.LegalMovesAsync(avant.Fen, cancel.Token);
                    // The legal list is fetched only when no piece was given: if the move needs a
                    // promotion piece, the picker is opened and true is returned so the drag
                    // handler leaves the piece where it was dropped.
                    if (PromotionRule.DemandeLaPiece(
                            legal.Select(m => (m.From, m.To, m.Promotion)), from, to))
                    {
                        // Remembered until the picker answers; both PromotionPicked and
                        // PromotionCancelled clear it, so a stale pair can never be submitted
                        // twice.
                        promotionEnAttente = (from, to);
                        // Le picker, posé sur la case de la cible.
                        board.PromotionSquare = to;
                        board.PromotionColor = PromotionRule.Camp(avant.Fen);
                        return true;
                    }
                }
                // Sent with the session id current at call time; a service that lost this session
                // answers with an error caught below and routed to GererSessionPerdue.
                var q = await client.TrainingMoveAsync(session, from, to, promotion, cancel.Token);
                hintLevel = 0;

                // Any pending fade of the previous feedback is stopped before the new verdict is
                // written, otherwise the old timer could wipe the fresh message.
                feedbackClear?.Cancel();
                if (q.Outcome == "correct")
                {
                    PlayDrillSound(q.LastSan);
                    feedback = new TrainingFeedback(true, null, q.Comment, false);
                    // fromMove keeps the overlay for the just-played move instead of clearing it a
                    // second time in Adopte.
                    Adopte(q, fromMove: true);
                    RepoussePanneau();
                }
                else if (q.Outcome == "alternative")
                {
                    var alternative = new TrainingAlternative(
                        Notation.Styled(q.PlayedSan ?? ""),
                        Notation.Styled(q.ExpectedSan ?? ""),
                        q.AlternativeQuality ?? "unjudged",
                        q.AlternativeAccepted);
                    if (q.AlternativeAccepted)
                    {
                        PlayDrillSound(q.LastSan);
                        feedback = new TrainingFeedback(true, null, q.Comment, false, alternative);
                        Adopte(q, fromMove: true);
                        RepoussePanneau();
                    }
                    else
                    {
                        // A refused alternative counts as a miss for the summary, not as revealed;
                        // its feedback stays up with no fade until dismissed or replaced.
                        EnregistrerRaterSourceDepuis(q, revele: false);
                        feedback = new TrainingFeedback(false, null, null, false, alternative);
                        Adopte(q, fromMove: true);
                    }
                }
                else if (q.Outcome == "incorrect")
                {
                    EnregistrerRaterSourceDepuis(q, revele: false);
                    feedback = new TrainingFeedback(false, null);
                    Adopte(q, fromMove: true);
                }
                else
                {
                    // Any other outcome (or none) just adopts the state, clearing the overlay as a
                    // normal server update.
                    Adopte(q);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!GererSessionPerdue(ex))
                    ToastCenter.Error(Loc.T("Entrainement.Entrainement") + ex.Message);
            }
            finally { busy = false; }
            return false;
        }

        board.PieceGrabbed += (_, e) =>
        {
            Note("SOURIS : pièce saisie en " + e.Square);
            EffacerIndice();
            _ = DemanderQueFaireDe(e.Square);
        };

        board.SquareTapped += (_, e) =>
        {
            Note("SOURIS : clic sur " + e.Square);
            EffacerIndice();
            // A tap on another square while one is selected submits the move; tapping the selected
            // square again re-asks its targets.
            if (board.SelectedSquare is { } du && du != e.Square)
            {
                _ = Soumettre(du, e.Square);
                return;
            }
            _ = DemanderQueFaireDe(e.Square);
        };

        // Glisser-déposer sur l'échiquier d'entraînement.
        board.MoveRequested += async (_, e) =>
        {
            bool enAttente = false;
            try
            {
                // En review, le coup glissé est un essai sur la position vue.
                if (view.EnRevue) { await TentativeCoup(e.From, e.To); return; }
                enAttente = await Soumettre(e.From, e.To);
            }
            catch { /* le feedback est signalé à l'intérieur */ }
            finally
            {
                // Sauf promotion en attente, la pièce glissée est rendue :
                // la position affichée est celle du serveur.
                if (!enAttente) board.RevokePendingMove();
            }
        };

        // Le geste a été annulé : l'éventail d'un clic se retire.
        board.MoveDragCancelled += (_, _) => ClearOverlay();

        // L'état → le TrainingState du contrôle.
        void PushState()
        {
            var s = snap;
            // The summary is recorded from PushState, so any path reaching the finished state
            // saves it; bilanConsigne keeps it to one record.
            if (s?.LineVerdict is not null) hasTreeAnalysis = true;
            var phase = s is null ? TrainingPhase.ColorPicker
                : s.State == "finished" ? TrainingPhase.Summary
                : TrainingPhase.Running;
            // Séance finie : le bilan est consigné.
            if (s is not null && s.State == "finished")
                EnregistrerRatesDepuis(s);
            var step = s?.State switch
            {
                "userToMove" => TrainingStep.UserToMove,
                "opponentToMove" => TrainingStep.OpponentToMove,
                "lineCompleted" => TrainingStep.LineCompleted,
                _ => TrainingStep.Finished,
            };
            view.SetState(new TrainingState
            {
                Phase = phase,
                Step = step,
                HeaderSubtitle = s?.HeaderSubtitle is { Length: > 0 } hs ? hs : request.Title,
                IsFolderDrill = request.IsFolderDrill,
                IsExerciseSession = request.FromExercises,
                ActiveColor = s?.TrainedColor ?? chosen,
                LinesCompleted = s?.LinesCompleted ?? 0,
                TotalLines = s?.TotalLines ?? 0,
                CardsCorrect = s?.CardsCorrect ?? 0,
                CardsSeen = s?.CardsSeen ?? 0,
                Accuracy = s?.Accuracy ?? 100,
                FailedLineCount = s?.FailedLines ?? 0,
                HintLevel = hintLevel,
                PlayedSans = (s?.PlayedSans ?? Array.Empty<string>()).Select(Notation.Styled).ToList(),
                Source = s?.SourceTitle is { Length: > 0 } st && request.IsFolderDrill
                    ? new TrainingSourceCard(st, s.TrainedColor, s.SourceFile) : null,
                Feedback = feedback,
                Theme = s?.Theme,
                LineTransition = transition,
                ReviewLine = s?.ReviewLine ?? Array.Empty<TrainingReviewStep>(),
                ReviewStartFen = s?.ReviewStartFen ?? "",
                PlayedLine = s?.PlayedLine ?? Array.Empty<TrainingReviewStep>(),
                // Le moteur ne se montre qu'une fois la ligne finie.
                EngineLines = s is { State: "lineCompleted" } && moteurFen.Length > 0
                    ? moteurLignes.Values.ToList()
                    : Array.Empty<TrainingEngineLine>(),
                EngineDepth = moteurProfondeur,
                LineVerdict = s?.LineVerdict,
                IsReplay = s?.IsReplay ?? false,
                HasTreeAnalysis = hasTreeAnalysis,
            });
        }

        // ═══ Les actions de l'écran ═════════════════════════════════════

        view.StartRequested += side =>
        {
            // A start during another call is ignored; busy is lowered on both success and failure.
            if (busy) return;
            chosen = side;
            busy = true;
            _ = Task.Run(async () =>
            {
                // Hors dossier, le camp choisi s'impose à chaque étude — une
                // copie, la demande reste intacte. Un exercice garde le sien
                // (le trait de sa FEN) : sa séance n'offre pas de choix.
                var studies = request.IsFolderDrill || request.FromExercises
                    ? request.Studies
                    : request.Studies.Select(s => s with { Color = side }).ToList();
                TrainingSnapshot first;
                try
                {
                    first = await client.TrainingStartAsync(
                        studies, LibraryPaths.Root, request.DueOnly, request.Title,
                        request.StartNode, request.InOrder, request.Scope,
                        request.Shuffle,
                        request.IncludeUnsound,
                        false,
                        request.FromExercises,
                        cancel.Token);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    ToastCenter.Error(Loc.T("Entrainement.EntrainementImpossible") + ex.Message);
                    await Dispatcher.UIThread.InvokeAsync(() => busy = false);
                    return;
                }
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    busy = false;
                    if (first.Skipped.Count > 0)
                        ToastCenter.Error(Loc.T("Entrainement.EtudesIgnorees")
                                          + string.Join(", ", first.Skipped));
                    hintLevel = 0;
                    feedback = null;
                    // The summary covers one session: misses and the recorded flag are reset on
                    // each start.
                    rates.Clear(); bilanConsigne = false;  // le bilan couvre UNE séance
                    Note("SESSION OUVERTE — " + request.Studies.Count + " étude(s), "
                         + "« " + request.Title + " », dossier=" + request.IsFolderDrill
                         + ", état Leitner dans " + LibraryPaths.Root);
                    Adopte(first);
                });
            });
        };

        view.HintRequested += () =>
        {
            if (snap is not { State: "userToMove" }) return;
            // Hint level climbs by one per request and caps at 3.
            var level = Math.Min(3, hintLevel + 1);
            _ = Task.Run(async () =>
            {
                TrainingHintReply hint;
                try { hint = await client.TrainingHintAsync(session, level, cancel.Token); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    GererSessionPerdue(ex);
                    return;
                }
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Note("INDICE niveau " + level + " : " + hint.From + "→" + (hint.To ?? "?")
                         + (hint.San is null ? "" : " (" + hint.San + ")"));
                    hintLevel = level;
                    // From level 2 the exercise is noted as missed and revealed.
                    if (level >= 2) EnregistrerRaterSourceDepuis(snap, revele: true);
                    if (level >= 3)
                    {
                        // Le coup est révélé.
                        feedback = new TrainingFeedback(false,
                            hint.San is null ? null : Notation.Styled(hint.San), hint.Comment, true);
                        SetOverlay(hint.From, hint.To);
                        // A revealed move stays on screen; the fade is stopped rather than
                        // rescheduled.
                        feedbackClear?.Cancel();
                    }
                    else
                    {
                        SetOverlay(hint.From, level >= 2 ? hint.To : null);
                    }
                    PushState();
                });
            });
        };

        client.LineReceived += ReponseLineReceived;

        view.EngineLineChosen += EssayerLigneMoteur;

        // Une position de la review posée sur l'échiquier : jouable, et
        // analysée.
        view.ReviewPositionRequested += (fen, from, to) =>
        {
            board.Fen = fen;
            board.LastMoveFrom = from;
            board.LastMoveTo = to;
            board.MoveGesturesEnabled = true;
            ClearOverlay();
            AnalyserDepuis(fen);
        };

        // La review refermée : l'échiquier retrouve l'état de la séance.
        view.ReviewClosed += () =>
        {
            if (snap is not { } s) return;
            PoseEcran(s);
            AnalyserDepuis(s.Fen);
        };

        view.NextRequested += () =>
        {
            if (snap is not { State: "lineCompleted" }) return;
            _ = Task.Run(async () =>
            {
                TrainingSnapshot next;
                try { next = await client.TrainingNextAsync(session, cancel.Token); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { GererSessionPerdue(ex); return; }
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Note("ligne suivante demandée — on enchaîne");
                    Adopte(next);
                });
            });
        };

        view.RetryRequested += () =>
        {
            opponentDelay?.Cancel();
            feedbackClear?.Cancel();
            // The old id is kept so the service session is released after the screen is already
            // reset; session itself keeps its old value until the next start replaces it.
            var oldSession = session;
            snap = null; hintLevel = 0; feedback = null; transition = null;
            board.Fen = StartFen;
            board.LastMoveFrom = board.LastMoveTo = null;
            board.MoveGesturesEnabled = false;
            ClearOverlay();
            PushState();
            // Libérer la séance côté service.
            if (oldSession != 0) _ = client.TrainingStopAsync(oldSession);
        };

        view.FeedbackDismissRequested += () =>
        {
            feedbackClear?.Cancel();
            feedback = null;
            PushState();
        };

        view.StopRequested += () =>
        {
            opponentDelay?.Cancel();
            feedbackClear?.Cancel();
            // Libérer la séance côté service.
            if (session != 0) _ = client.TrainingStopAsync(session);
            if (request.FromExercises)
            {
                window.Close();
                MainWindow.Instance?.ShowExercises();
            }
            else
            {
                window.ShowSessionAt(view.ResumePathSans);
            }
        };

        // La fin de la page : la séance s'arrête et le gestionnaire des
        // lignes du moteur se débranche.
        view.DetachedFromVisualTree += (_, _) =>
        {
            // Cancelling the shared token ends every pending start, move, hint and opponent call
            // of this screen.
            cancel.Cancel();
            client.LineReceived -= ReponseLineReceived;
            if (session != 0) _ = client.TrainingStopAsync(session);
            client.ShutdownEvaluate();
        };

        // ═══ Le bilan de séance : qui n'est pas au point ═══════════════
        // Un exercice raté (ou dont le coup a été soufflé) est noté une
        // fois ; révélé une fois, il le reste.
        void EnregistrerRaterSourceDepuis(TrainingSnapshot? etat, bool revele = false)
        {
            var studyId = etat?.SourceStudy;
            // Only entries whose source study is a GUID enter the summary; others are skipped.
            if (studyId is not { Length: > 0 }
                || !Guid.TryParse(studyId, out var id))
                return;
            var titre = etat!.SourceTitle is { Length: > 0 } st ? st : request.Title;
            // Revealed is sticky: a later plain miss on the same exercise keeps it marked as
            // revealed.
            rates[id] = (titre, revele || (rates.TryGetValue(id, out var prior) && prior.Revealed));
        }

        // Le bilan consigné : une seule fois par séance d'exercices.
        void EnregistrerRatesDepuis(TrainingSnapshot fin)
        {
            // Only exercise sessions record a summary.
            if (bilanConsigne || !request.FromExercises) return;
            bilanConsigne = true;
            try
            {
                // A failed append is only traced, and the flag stays set, so the summary is not
                // retried.
                LibraryService.ExerciseSessions.Append(new ExerciseSessionRecord
                {
                    Date = DateTime.UtcNow,
                    Source = request.Title,
                    Size = fin.TotalLines,
                    Accuracy = (int)Math.Round(fin.Accuracy),
                    Misses = rates.Select(kv => new ExerciseMissRecord
                    {
                        ExerciseId = kv.Key,
                        Title = kv.Value.Title,
                        Revealed = kv.Value.Revealed,
                    }).ToList(),
                });
                Note($"BILAN consigné — {rates.Count} à revoir sur {fin.TotalLines}");
                AfficherLesRates();
            }
            catch (Exception ex) { Note("BILAN non consigné : " + ex.Message); }
        }

        // Les exercices à revoir, affichés dans le bilan.
        void AfficherLesRates() => view.SetMisses(
            rates.Select(kv => new ExerciceRate
            {
                Titre = kv.Value.Title,
                Symbole = kv.Value.Revealed ? "→" : "✕",
                Infobulle = kv.Value.Revealed ? Loc.T("Entrainement.Souffle") : Loc.T("Entrainement.Rejouer"),
                Rejouer = new RelayCommand(() => RejouerRate(kv.Key)),
            }).ToList());

        // Rejouer un exercice raté, seul.
        void RejouerRate(Guid id)
        {
            var target = LibraryService.Exercises.Entries.FirstOrDefault(e => e.Id == id);
            // The exercise may have been removed since the session; an info toast is shown
            // instead.
            if (target is null)
            {
                ToastCenter.Info(Loc.T("Exercices.RienARevoir"));
                return;
            }
            window.ShowTraining(new TrainingRequest(
                new[] { new TrainingStudySpec(target.FilePath, null, target.Id, null, target.Title) },
                target.Title,
                false, null, true, true, null, false, false));
        }

        // Pas de coup avant que la séance ne soit ouverte.
        board.MoveGesturesEnabled = false;

        // Premier état : le choix du camp.
        PushState();
        return view;
    }
}
