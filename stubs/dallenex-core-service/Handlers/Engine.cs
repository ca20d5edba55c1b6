// Stand-in for the maker's core service: UCI engine bridge (Debian's stockfish) and the
// evaluate / quickEval requests. The engine starts on first use, one search at a time.
using System.Diagnostics;
using System.Text.Json.Nodes;
using CoreService.Chess;

namespace CoreService;

public static class Engine
{
    static Process? _proc;
    static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Engine binary: $DALLENEX_UCI_ENGINE, stockfish on PATH, then /usr/games/stockfish.</summary>
    public static readonly string? Exe = new[] { Environment.GetEnvironmentVariable("DALLENEX_UCI_ENGINE") }
        .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Select(d => Path.Combine(d, "stockfish")))
        .Append("/usr/games/stockfish")
        .FirstOrDefault(f => !string.IsNullOrEmpty(f) && File.Exists(f));

    public static string State => _proc == null ? "not started" : _proc.HasExited ? "exited" : $"running (pid {_proc.Id})";

    static void Send(Process p, string cmd)
    {
        lock (p) { p.StandardInput.WriteLine(cmd); p.StandardInput.Flush(); }
    }

    static async Task<Process> Start()
    {
        if (_proc is { HasExited: false }) return _proc;
        var p = Process.Start(new ProcessStartInfo(Exe ?? throw new ServiceError("moteur UCI introuvable (installer le paquet stockfish)"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        })!;
        bool quiet = Environment.GetEnvironmentVariable("DALLENEX_QUIET_ANALYSIS") == "1";
        foreach (var cmd in new[] { "uci", $"setoption name Threads value {(quiet ? 1 : Math.Max(1, Environment.ProcessorCount / 2))}", "isready" })
            Send(p, cmd);
        while (await p.StandardOutput.ReadLineAsync() is { } line && line != "readyok") { }
        Console.Error.WriteLine($"moteur démarré : {Exe} (pid {p.Id})");
        return _proc = p;
    }

    public static void Shutdown()
    {
        try { _proc?.Kill(true); } catch (Exception) { }
    }

    /// <summary>Runs one search ("go" arguments given); returns false when it was stopped early.</summary>
    public static async Task<bool> Search(string fen, string go, int multipv, Action<string> onInfo, CancellationToken ct)
    {
        try { await Gate.WaitAsync(ct); }
        catch (OperationCanceledException) { return false; }
        try
        {
            var p = await Start();
            foreach (var cmd in new[] { $"setoption name MultiPV value {multipv}", "position fen " + fen, "go " + go }) Send(p, cmd);
            using var reg = ct.Register(() => Send(p, "stop"));
            while (await p.StandardOutput.ReadLineAsync() is { } line)
            {
                if (line.StartsWith("bestmove")) return !ct.IsCancellationRequested;
                if (line.StartsWith("info ") && line.Contains(" pv ")) onInfo(line);
            }
            throw new ServiceError("le moteur UCI s'est arrêté");
        }
        finally { Gate.Release(); }
    }

    /// <summary>Reads an "info ... pv" line: rank, depth, side-to-move score and PV in SAN.</summary>
    public static (int Rank, int Depth, int? Cp, int? Mate, List<string> Pv) ReadInfo(string line, Position pos)
    {
        var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int At(string k) => Array.IndexOf(t, k) is int i and >= 0 && i + 1 < t.Length && int.TryParse(t[i + 1], out int v) ? v : 0;
        var pv = new List<string>();
        foreach (var u in t.SkipWhile(x => x != "pv").Skip(1))
        {
            var m = pos.Legal().FirstOrDefault(x => x.Uci == u);
            if (m.Uci != u) break;
            pv.Add(pos.San(m));
            pos = pos.Play(m);
        }
        int s = Array.IndexOf(t, "score");
        int? val = s >= 0 && s + 2 < t.Length && int.TryParse(t[s + 2], out int v) ? v : null;
        bool mate = s >= 0 && t[s + 1] == "mate";
        return (Math.Max(1, At("multipv")), At("depth"), mate ? null : val, mate ? val : null, pv);
    }
}

public static class EngineRequests
{
    static CancellationTokenSource? _evaluation;

    public static void Register()
    {
        Program.Add("evaluate", Evaluate);
        Program.Add("quickEval", QuickEval);
    }

    static JsonObject Score(JsonObject o, int? cp, int? mate) => o.Put("cp", mate == null ? cp ?? 0 : null).Put("mate", mate);

    /// <summary>Streams multi-PV lines; a newer evaluate cuts this one short (terminal "stopped").</summary>
    static async Task<Reply> Evaluate(Req r)
    {
        var pos = Position.FromFen(r.P.Need("fen"));
        int multipv = Math.Clamp(r.P.Int("multipv") ?? 3, 1, 5), depth = Math.Clamp(r.P.Int("depth") ?? 18, 1, 40);
        var cts = CancellationTokenSource.CreateLinkedTokenSource(r.Ct);
        Interlocked.Exchange(ref _evaluation, cts)?.Cancel();
        bool done = await Engine.Search(pos.Fen(), $"depth {depth}", multipv, line =>
        {
            var (rank, d, cp, mate, pv) = Engine.ReadInfo(line, pos);
            if (pv.Count > 0) r.Emit("line", Score(new JsonObject { ["rank"] = rank, ["moves"] = pv.ToJson(x => x), ["depth"] = d }, cp, mate));
        }, cts.Token);
        return new(done ? "evaluated" : "stopped", new JsonObject());
    }

    /// <summary>One score per position; the whole batch stays within the client's 30 s.</summary>
    static async Task<Reply> QuickEval(Req r)
    {
        var fens = r.P.Arr("fens").Select(e => e.GetString() ?? "").ToList();
        int depth = Math.Clamp(r.P.Int("depth") ?? 12, 1, 30), ms = Math.Max(50, 24000 / Math.Max(1, fens.Count));
        foreach (var fen in fens)
        {
            Position pos;
            try { pos = Position.FromFen(fen); }
            catch (FormatException) { continue; }
            (int? cp, int? mate) last = (null, null);
            bool done = await Engine.Search(pos.Fen(), $"depth {depth} movetime {ms}", 1,
                line => { var i = Engine.ReadInfo(line, pos); if (i.Rank == 1) last = (i.Cp, i.Mate); }, r.Ct);
            if (!done) throw new OperationCanceledException();
            if (last.cp != null || last.mate != null) r.Emit("quickLine", Score(new JsonObject { ["fen"] = fen }, last.cp, last.mate));
        }
        return new("quickEvaluated", new JsonObject());
    }
}
