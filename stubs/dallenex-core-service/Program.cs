// Stand-in for the maker's dallenex-core-service: the JSON-lines server that the app's CoreClient
// starts and talks to over stdin/stdout (chess rules, PGN editing, ECO names, engine bridge).
// One request per line in, events out; logs go to stderr only.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CoreService;

/// <summary>Request failure whose message is shown to the user.</summary>
public sealed class ServiceError(string message) : Exception(message);

public sealed record Reply(string Event, JsonObject Body);

public sealed record Req(int Id, JsonElement P, CancellationToken Ct)
{
    public void Emit(string ev, JsonObject body) => Out.Send(Id, ev, body);
}

public static class Out
{
    static readonly Stream Std = Console.OpenStandardOutput();
    static readonly JsonSerializerOptions Opt = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Send(int id, string ev, JsonObject? body = null)
    {
        var o = new JsonObject { ["id"] = id, ["event"] = ev };
        if (body != null) foreach (var (k, v) in body.ToList()) { body.Remove(k); o[k] = v; }
        byte[] line = Encoding.UTF8.GetBytes(o.ToJsonString(Opt) + "\n");
        lock (Std) { Std.Write(line); Std.Flush(); }
    }
}

/// <summary>Lenient readers for request fields (JSON null counts as absent) and writers that omit nulls.</summary>
public static class Json
{
    static JsonElement? Get(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;
    public static string? Str(this JsonElement e, string k) => Get(e, k) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
    public static string Need(this JsonElement e, string k) => e.Str(k) ?? throw new ServiceError($"paramètre manquant : {k}");
    public static int? Int(this JsonElement e, string k) => Get(e, k) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out int n) ? n : null;
    public static double? Num(this JsonElement e, string k) => Get(e, k) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : null;
    public static bool Bool(this JsonElement e, string k) => Get(e, k) is { ValueKind: JsonValueKind.True };
    public static IEnumerable<JsonElement> Arr(this JsonElement e, string k) => Get(e, k) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray() : [];
    public static JsonObject Put(this JsonObject o, string k, JsonNode? v) { if (v != null) o[k] = v; return o; }
    public static JsonArray ToJson<T>(this IEnumerable<T> items, Func<T, JsonNode?> f) => new(items.Select(f).ToArray());
}

public static class Program
{
    const string Version = "1.0.0";
    static readonly Dictionary<string, Func<Req, Task<Reply>>> Handlers = new();
    static readonly ConcurrentDictionary<int, CancellationTokenSource> Running = new();
    static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static void Add(string method, Func<Req, Reply> h) => Handlers[method] = r => Task.FromResult(h(r));
    public static void Add(string method, Func<Req, Task<Reply>> h) => Handlers[method] = h;

    static void Main()
    {
        Games.Register();
        Info.Register();
        EngineRequests.Register();
        AnalysisRequests.Register();
        TrainingRequests.Register();
        PacksRequests.Register();
        OnlineRequests.Register();
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var jobs = new List<Task>();
        while (input.ReadLine() is { } raw)
        {
            string line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0) continue;
            int id;
            string method;
            JsonElement p;
            try
            {
                using var doc = JsonDocument.Parse(line);
                id = doc.RootElement.GetProperty("id").GetInt32();
                method = doc.RootElement.GetProperty("method").GetString() ?? "";
                p = doc.RootElement.TryGetProperty("params", out var pp) ? pp.Clone() : default;
            }
            catch (Exception ex) { Console.Error.WriteLine($"requête illisible ({ex.Message}) : {line}"); continue; }
            // Control methods are answered on the reader thread, even while jobs run.
            switch (method)
            {
                case "quit": Out.Send(id, "bye"); Engine.Shutdown(); return;
                case "stop":
                    foreach (var c in Running.Values) c.Cancel();
                    Out.Send(id, "stopped");
                    continue;
                case "ping": Out.Send(id, "pong", Pong()); continue;
                case "diag": Out.Send(id, "diag", Diag()); continue;
            }
            jobs.RemoveAll(t => t.IsCompleted);
            jobs.Add(Task.Run(() => Serve(id, method, p)));
        }
        // stdin closed: let requests already read finish (bounded), then leave.
        Task.WaitAll(jobs.ToArray(), TimeSpan.FromSeconds(10));
        Engine.Shutdown();
    }

    static async Task Serve(int id, string method, JsonElement p)
    {
        var cts = new CancellationTokenSource();
        Running[id] = cts;
        try
        {
            if (!Handlers.TryGetValue(method, out var h)) throw new ServiceError($"méthode inconnue : {method}");
            var r = await h(new Req(id, p, cts.Token));
            Out.Send(id, r.Event, r.Body);
        }
        catch (Exception ex)
        {
            bool known = ex is ServiceError or FormatException;
            if (!known && ex is not OperationCanceledException) Console.Error.WriteLine($"{method} #{id}: {ex}");
            Out.Send(id, "error", new JsonObject
            {
                ["message"] = known ? ex.Message : ex is OperationCanceledException ? "interrompu" : "erreur interne : " + ex.Message,
            });
        }
        finally { Running.TryRemove(id, out _); }
    }

    static JsonObject Pong() => new JsonObject
    {
        ["service"] = "dallenex-core-service", ["version"] = Version, ["protocol"] = 1, ["pid"] = Environment.ProcessId,
    }.Put("engine", Engine.Exe);

    static JsonObject Diag() => new JsonObject
    {
        ["version"] = Version, ["pid"] = Environment.ProcessId,
        ["uptimeSeconds"] = (int)Clock.Elapsed.TotalSeconds, ["running"] = Running.Count, ["engine"] = Engine.State,
    };
}
