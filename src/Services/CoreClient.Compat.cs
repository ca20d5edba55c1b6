using Dallenex.Windows.Localization;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace Dallenex.Windows.Services;

/// <summary>
/// Partie <c>partial</c> de <see cref="CoreClient"/> : les canaux du service
/// (interactif, projection, travail et évaluation en direct), leur cycle de
/// vie, et l'évaluation en direct du tableau.
/// </summary>
public sealed partial class CoreClient
{
    /// <summary>
    /// Static shared channels: one service process per channel for the whole application, whatever
    /// the number of CoreClient instances.
    /// </summary>
    private static readonly ServiceChannel Interactive =
        new("interactif", ServicePath, []);

    private static readonly ServiceChannel Projection =
        new("projection", ServicePath, []);

    private static readonly ServiceChannel Work =
        new("travail", ServicePath, []);

    /// <summary>
    /// The evaluation channel is per instance, unlike the shared ones: each client gets its own
    /// process for live analysis.
    /// </summary>
    private readonly ServiceChannel _eval =
        new("eval", ServicePath, []);

    // Garde des envois sur le canal d'évaluation : deux lancements
    // concurrents ne doivent pas s'entrelacer sur le flux.
    private readonly object _evalSend = new();

    /// <summary>
    /// Incremented at each launch, suspend and shutdown; a search whose number no longer matches is
    /// stale.
    /// </summary>
    private int _evalGeneration;

    /// <summary>Ligne d'analyse en direct : position, rang, évaluation
    /// affichable et coups de la variante.</summary>
    public event Action<string, int, string, IReadOnlyList<string>>? LineReceived;

    /// <summary>Fin d'une évaluation en direct non périmée.</summary>
    public event Action? EvaluateCompleted;

    /// <summary>
    /// Émetteur de diagnostic du canal d'analyse en direct (envois, lignes
    /// écartées, fins de recherche).
    /// </summary>
    public static event Action<string>? EvalTrace;

    /// <summary>
    /// A missing or null message gives the generic "erreur du service" text.
    /// </summary>
    private static string ErrorMessage(JsonElement e)
    {
        if (!e.TryGetProperty("message", out var m)) return "erreur du service";
        return m.GetString() ?? "erreur du service";
    }

    private static bool IsError(JsonElement e)
    {
        // Only an "event" equal to "error" counts; a reply with no "event" is not an error.
        return e.TryGetProperty("event", out var ev) && ev.GetString() == "error";
    }

    /// <summary>
    /// Arrête les canaux partagés et attend leur extinction (5 s au plus).
    /// Faux si un service ne s'est pas éteint à temps.
    /// </summary>
    public static bool ShutdownSharedChannels()
    {
        // Stops the three shared channels first so they shut down in parallel, then waits once.
        Interactive.Stop();
        Projection.Stop();
        Work.Stop();
        // The 5 s wait covers all the services together, not each one.
        bool eteints = ServiceChannel.AttendreLesExtinctions(TimeSpan.FromSeconds(5));
        if (!eteints)
            Journal.Ecrire("service", "fermeture : un service n'a pas fini de s'éteindre en 5 s.");
        return eteints;
    }

    /// <summary>
    /// Vérifie que le service répond. Null si tout va bien, sinon le message
    /// d'erreur.
    /// </summary>
    public static async Task<string?> PingAsync(CancellationToken cancel = default)
    {
        try
        {
            // Short 15 s deadline: the ping must not hang a health check.
            JsonElement reponse = await Interactive.RequestAsync("ping", null, e => e == "pong",
                timeoutMs: 15000, cancel: cancel).ConfigureAwait(false);
            return IsError(reponse) ? ErrorMessage(reponse) : null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Arrête les canaux partagés qui ne servent pas en ce moment.</summary>
    public static void RecycleIdleSharedChannels()
    {
        // Only idle channels stop; a channel with a request in flight is kept.
        if (Interactive.IsIdle) Interactive.Stop();
        if (Projection.IsIdle) Projection.Stop();
        if (Work.IsIdle) Work.Stop();
    }

    /// <summary>Envoie <c>evaluate</c>. Les lignes <c>line</c> autorisées
    /// alimentent <see cref="LineReceived"/> jusqu'à l'événement terminal
    /// (<c>evaluated</c>) ; une relance concurrente périme la génération et
    /// les lignes de la recherche abandonnée sont écartées.</summary>
    public Task EvaluateAsync(string fen, int multipv = 3, int depth = 18)
    {
        // Analysis disabled: returns at once, with no event raised.
        if (VeilleDuService.AnalyseDesactivee)
            return Task.CompletedTask;

        // Sérialisation des envois sur le flux d'évaluation.
        lock (_evalSend)
        {
            // Number taken under the lock, which makes it the current generation before
            // RunEvaluate starts.
            int generation = Interlocked.Increment(ref _evalGeneration);
            EvalTrace?.Invoke($"    [moteur] envoi gen={generation} fen={fen}");
            return RunEvaluate(generation, fen, multipv, depth);
        }
    }

    /// <summary>
    /// Profondeur atteinte par la recherche en cours (0 si inconnue ou hors
    /// analyse).
    /// </summary>
    public int EvaluateDepth => Volatile.Read(ref _evalDepth);
    private int _evalDepth;

    private async Task RunEvaluate(int generation, string fen, int multipv, int depth)
    {
        // Depth reset before the request: EvaluateDepth reads 0 until the first line.
        Volatile.Write(ref _evalDepth, 0);
        // Local to this run: the stale-line trace fires once per search, not once per line.
        bool dropped = false;
        JsonElement reponse;
        try
        {
            reponse = await _eval.RequestAsync(
            "evaluate",
            new { fen, multipv, depth },
            ev => ev == "evaluated" || ev == "stopped",
            root =>
            {
                // Comparison made on every line: a later launch makes all further lines of this
                // search stale.
                if (Volatile.Read(ref _evalGeneration) != generation)
                {
                    // Recherche remplacée : ses lignes sont écartées
                    // (signalées une fois, pas à chaque ligne).
                    if (!dropped)
                    {
                        dropped = true;
                        EvalTrace?.Invoke(
                            $"    [moteur] lignes ÉCARTÉES : elles viennent de gen={generation} "
                            + $"(courante={Volatile.Read(ref _evalGeneration)}) fen={fen}");
                    }
                    return;
                }
                if (root.TryGetProperty("depth", out var dp))
                    Volatile.Write(ref _evalDepth, dp.GetInt32());
                var coups = root.GetProperty("moves").EnumerateArray().Select(
                    m => m.GetString() ?? "?").ToList();
                // An unreadable side to move counts as White, so the signs are not flipped.
                bool noirsATrait = !(DocumentOrigin.SideToMoveIsWhite(fen) ?? true);
                string evalTexte;
                if (root.TryGetProperty("mate", out var mt))
                {
                    int mate = mt.GetInt32();
                    // Le moteur parle du côté au trait ; l'affichage, des blancs.
                    if (noirsATrait) mate = -mate;
                    evalTexte = EvalFormat.Mat(mate);
                }
                else if (root.TryGetProperty("cp", out var ep))
                {
                    // Centipawns to pawns: 134 gives 1.34, shown "+1.3" (one decimal, invariant
                    // culture); -50 with Black to move becomes "+0.5".
                    double cp = ep.GetInt32() / 100.0;
                    if (noirsATrait) cp = -cp;
                    evalTexte = (cp >= 0 ? "+" : "") + cp.ToString("0.0", CultureInfo.InvariantCulture);
                }
                else evalTexte = "0.0";

                int rang = root.GetProperty("rank").GetInt32();
                LineReceived?.Invoke(fen, rang, evalTexte, coups);
                // Copied into a local first so that an unsubscribe between the check and the call
                // cannot leave null.
                var emit = LineDetailReceived;
                if (emit != null)
                {
                    int depthLine = root.TryGetProperty("depth", out var dl) ? dl.GetInt32() : 0;
                    // Raw values from the engine's side to move, not flipped: only the text for
                    // LineReceived is turned to White's view.
                    int? cp = root.TryGetProperty("cp", out var ecp) ? ecp.GetInt32() : (int?)null;
                    int? mate = root.TryGetProperty("mate", out var emate) ? emate.GetInt32() : (int?)null;
                    emit(new EngineLineRaw(rang, depthLine, cp, mate, coups, fen));
                }
            },
            ev => ev == "line",
            timeoutMs: 120000);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return; }
        EvalTrace?.Invoke($"    [moteur] fin gen={generation}" + (Volatile.Read(ref _evalGeneration) == generation ? "" : " (périmée)"));
        // A stale search raises nothing; only the current generation reports its end or its error.
        if (Volatile.Read(ref _evalGeneration) != generation) return;
        // Failed is the shared event, also used by AnalyzeAsync and FetchOnlineGamesAsync.
        if (IsError(reponse)) Failed?.Invoke(ErrorMessage(reponse));
        else EvaluateCompleted?.Invoke();
    }

    /// <summary>
    /// Interruption douce d'une recherche diffusée : la génération périme les
    /// résultats en vol et le <c>stop</c> coupe la recherche courante, sans
    /// détruire le service.
    /// </summary>
    public void SuspendEvaluate()
    {
        // Bump the generation before stopping, so lines still arriving are already stale.
        Interlocked.Increment(ref _evalGeneration);
        _eval.Stop();
    }

    /// <summary>
    /// Fermeture : périme la génération en cours puis libère le canal
    /// d'évaluation.
    /// </summary>
    public void ShutdownEvaluate()
    {
        // Same order as SuspendEvaluate, but the channel is released for good.
        Interlocked.Increment(ref _evalGeneration);
        _eval.Dispose();
    }
}
