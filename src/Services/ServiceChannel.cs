using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Dallenex.Windows.Services;

/// <summary>
/// Canal vers un service : un processus qui parle JSON Lines sur ses flux
/// standard (RedirectStandardInput/Output, boucle de lecture par ligne).
/// Le service reste lancé : plusieurs requêtes concurrentes partagent le
/// même processus.
///
/// Multiplexage : chaque requête porte un id ; la boucle de lecture route
/// chaque réponse vers la requête *émettrice*.
///
/// Le démarrage est provoqué au premier envoi.
/// </summary>
public sealed class ServiceChannel : IDisposable
{
    public const int NoTimeout = -1;
    const int CapaciteDistribution = 1024;
    readonly string _name;
    readonly Func<Tuyau> _ouvrir;
    Tuyau? _tuyau;

    internal static string MoteurIntrouvable(string chemin)
        => "le moteur d'analyse de Régence est introuvable (dallenex-core-service.exe). Réinstallez Régence, ou vérifiez que votre antivirus ne l'a pas mis en quarantaine. Emplacement attendu : " + chemin;

    /// <summary>Le démarrage d'un service tel qu'on le lance ici.</summary>
    internal static ProcessStartInfo ComposerDemarrage(string executable, IReadOnlyList<KeyValuePair<string, string>> environnement)
    {
        var psi = new ProcessStartInfo
        {
            FileName = executable,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };

        foreach (var (key, value) in environnement)
            psi.EnvironmentVariables[key] = value;
        return psi;
    }

    /// <summary>L'environnement transmis au service.</summary>
    internal IReadOnlyList<KeyValuePair<string, string>> Environnement { get; } = Array.Empty<KeyValuePair<string, string>>();

    /// <summary><paramref name="environment"/> s'ajoute aux variables de
    /// <see cref="HashMoteur.Variables"/>.</summary>
    public ServiceChannel(string name, string executable,
                          params KeyValuePair<string, string>[] environment)
    {
        _name = name;
        // The caller's variables come after those of HashMoteur, so when a key appears twice, the
        // caller's value is the one written into the start info.
        var complet = HashMoteur.Variables(name).Concat(environment).ToArray();
        Environnement = complet;
        _ouvrir = () => OuvrirProcessus(name, executable, complet);
    }

    /// <summary>Canal sur un tuyau ouvert par l'appelant.</summary>
    internal ServiceChannel(string name, Func<Tuyau> ouvrir)
    {
        _name = name;
        _ouvrir = ouvrir;
    }

    /// <summary>Lance le processus du service ; un exécutable absent ou un
    /// démarrage refusé est signalé avec le message d'installation.</summary>
    static Tuyau OuvrirProcessus(string nom, string executable, IReadOnlyList<KeyValuePair<string, string>> environnement)
    {
        if (!File.Exists(executable))
        {
            Journal.Ecrire("service", "canal « " + nom + " » : exécutable absent.");
            throw new FileNotFoundException(MoteurIntrouvable(executable), executable);
        }
        var psi = ComposerDemarrage(executable, environnement);
        Process proc;
        try
        {
            proc = Process.Start(psi) ?? throw new InvalidOperationException(MoteurIntrouvable(executable));
        }
        catch (Win32Exception ex)
        {
            Journal.Incident("service « " + nom + " » : démarrage refusé", ex);
            throw new InvalidOperationException(MoteurIntrouvable(executable), ex);
        }
        return new ProcessusTuyau(proc, nom);
    }

    /// <summary>Le service s'est présenté : nom du canal et identité
    /// annoncée dans sa réponse au ping d'ouverture.</summary>
    public static event Action<string, IdentiteDuService>? ServiceIdentifie;

    public bool IsRunning
    {
        get { var t = Volatile.Read(ref _tuyau); return t is not null && t.EstVivant; }
    }

    public bool IsIdle => _pending.IsEmpty;

    /// <summary>Protège l'attribution des ids et la mise en file des
    /// envois.</summary>
    readonly object _lock = new();
    /// <summary>Séquence d'accès au processus : on lance un service,
    /// jamais deux pour le même canal.</summary>
    readonly object _demarrage = new();
    readonly ConcurrentDictionary<int, Pending> _pending = new();

    /// <summary>L'id 0 est réservé au ping d'ouverture.</summary>
    const int IdDIdentification = 0;

    /// <summary>Un service qui n'a pas répondu en trente secondes au ping
    /// d'ouverture est signalé au journal.</summary>
    const int DelaiDIdentificationMs = 30000;

    /// <summary>Un seul signalement, pour ne pas noyer le journal sur un
    /// service qui envoie mal toutes ses lignes.</summary>
    static int _divergenceSignalee;

    /// <summary>Au-delà, une ligne d'erreur sans requête est tronquée au
    /// journal.</summary>
    const int LongueurBruteAuJournal = 500;
    public static readonly TimeSpan DelaiDeStop = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan DelaiDeQuit = TimeSpan.FromSeconds(2);
    const int DelaiDeDiagMs = 3000;

    /// <summary>Un seul diag à la fois, quel que soit le motif : l'expiration
    /// et le bye inattendu l'appellent.</summary>
    int _diagEnCours;
    int _expirations;
    static int _servicesTues;

    public static int ServicesTues => Volatile.Read(ref _servicesTues);

    /// <summary>Les extinctions en cours, tous canaux confondus.</summary>
    static readonly ConcurrentDictionary<Task, byte> Extinctions = new();

    /// <summary>Attend, au plus <paramref name="delai"/>, la fin des
    /// extinctions en cours.</summary>
    public static bool AttendreLesExtinctions(TimeSpan delai)
    {
        var taches = Extinctions.Keys.ToArray();
        if (taches.Length == 0) return true;
        try { return Task.WaitAll(taches, delai); }
        catch (AggregateException) { return true; }
    }

    /// <summary>Tuyau sur un processus : sa sortie d'erreur part dans le
    /// journal, sous le préfixe du canal.</summary>
    sealed class ProcessusTuyau : Tuyau
    {
        const int LignesDeStderrParMinute = 200;
        readonly Process _proc;
        readonly int _pid;
        readonly DebitDeJournal _stderr;

        public ProcessusTuyau(Process proc, string nom)
        {
            _proc = proc;
            _pid = proc.Id;
            // Borné : un service bavard sur stderr ne noie pas le journal.
            _stderr = new DebitDeJournal("service", $"[core:{nom}]", LignesDeStderrParMinute, TimeSpan.FromMinutes(1));
            GardienDesProcessus.Enroler(proc);
            proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) _stderr.Ecrire(e.Data); };
            proc.BeginErrorReadLine();
        }

        public override System.IO.TextWriter Entree => _proc.StandardInput;
        public override System.IO.TextReader Sortie => _proc.StandardOutput;
        public override string Designation => $"PID {_pid}";
        /// <summary>
        /// HasExited can throw once the process object is unusable; this is reported as not alive.
        /// </summary>
        public override bool EstVivant { get { try { return !_proc.HasExited; } catch { return false; } } }

        public override int? CodeDeSortie
        {
            get { try { return _proc.HasExited ? _proc.ExitCode : null; } catch { return null; } }
        }

        public override void Tuer()
        {
            _stderr.Solder();
            // Kill takes the whole tree so that child processes of the service don't outlive it;
            // failures are ignored because the process may already be gone.
            try { _proc.Kill(entireProcessTree: true); } catch { }
            try { _proc.WaitForExit(1000); } catch { }
        }

        public override bool AttendreLaFin(int delaiMs)
        {
            // If the wait itself throws, the process is considered gone so that shutdown doesn't
            // go on to a pointless kill.
            try { return _proc.WaitForExit(delaiMs); } catch { return true; }
        }
    }

    /// <summary>Le démarrage se fait sous un verrou dédié : deux envois
    /// peuvent se présenter ensemble à un service qui n'est pas encore
    /// lancé.</summary>
    Tuyau Demarrer()
    {
        lock (_demarrage)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(ServiceChannel));
            var courant = Volatile.Read(ref _tuyau);
            if (courant is not null && courant.EstVivant) return courant;

            // Un Stop pendant le démarrage l'emporte : le tuyau tout juste
            // ouvert est aussitôt tué.
            var gene = Volatile.Read(ref _arrets);
            var tuyau = _ouvrir();
            // A comparison of the stop generation taken before and after _ouvrir: a Stop or
            // Dispose that happened during the opening shows up as a changed counter, even if no
            // tube existed yet to take away.
            if (_disposed || Volatile.Read(ref _arrets) != gene)
            {
                tuyau.Tuer();
                throw new OperationCanceledException($"service « {_name} » arrêté pendant son démarrage");
            }
            Volatile.Write(ref _tuyau, tuyau);

            Journal.Ecrire("service", $"canal « {_name} » : service démarré ({tuyau.Designation}).");

            new Thread(() => BoucleLecture(tuyau))
            {
                IsBackground = true,
                Name = "core-" + _name + "-reader",
            }.Start();
            // Le service s'est ouvert : ping d'accueil pour qu'il se présente.
            Identifier(tuyau);
            return tuyau;
        }
    }

    /// <summary>Envoie le ping d'ouverture et attend le pong hors du
    /// démarrage : l'identité reçue est transmise à
    /// <see cref="VeilleDuService"/> et aux abonnés de
    /// <see cref="ServiceIdentifie"/> ; si la veille le demande, le service
    /// est arrêté.</summary>
    void Identifier(Tuyau tuyau)
    {
        var pending = new Pending
        {
            IsTerminal = ev => ev == "pong",
        };
        // The ping is written directly on the tube, not through the queue, because Identifier runs
        // inside Demarrer, which itself runs on the writer thread.
        _pending[IdDIdentification] = pending;
        try
        {
            tuyau.Entree.WriteLine(Enveloppe(IdDIdentification, "ping", null));
            tuyau.Entree.Flush();
        }
        catch (Exception ex)
        {
            // The two-argument TryRemove removes the entry only if it is still this ping, so a
            // later ping registered under id 0 by a restart is left in place.
            _pending.TryRemove(new KeyValuePair<int, Pending>(IdDIdentification, pending));
            Journal.Ecrire("service", $"canal « {_name} » : le ping d'ouverture n'a pas pu partir ({ex.Message}).");
            return;
        }
        var nom = _name;
        _ = Task.Run(async () =>
        {
            // On a 30 s timeout this only logs; the service stays up and later requests go on
            // normally.
            var arrive = await Task.WhenAny(pending.Done.Task, Task.Delay(DelaiDIdentificationMs)).ConfigureAwait(false);
            _pending.TryRemove(new KeyValuePair<int, Pending>(IdDIdentification, pending));
            if (!ReferenceEquals(arrive, pending.Done.Task))
            {
                Journal.Ecrire("service", $"canal « {nom} » : le service ne s'est pas présenté en {DelaiDIdentificationMs / 1000} s (pas de pong).");
                return;
            }
            JsonElement root0;
            try { root0 = await pending.Done.Task.ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; } // service congédié ou fermé avant son premier mot
            catch (Exception ex) { Journal.Ecrire("service", $"canal « {nom} » : pas de pong — {ex.Message}"); return; }
            if (root0.TryGetProperty("event", out var typE)
                && typE.ValueKind == JsonValueKind.String && typE.GetString() == "error")
            {
                Journal.Ecrire("service", $"canal « {nom} » : le service refuse le ping — {(root0.TryGetProperty("message", out var msg) ? msg.ToString() : "?")}");
                return;
            }
            var identite0 = IdentiteDuService.Lire(root0);
            // La veille passe en premier ; une exception chez elle ou chez un
            // abonné est journalisée sans interrompre l'identification.
            bool meSuis;
            try { meSuis = VeilleDuService.Recevoir(nom, identite0); }
            catch (Exception ex) { Journal.Incident($"canal « {nom} » : identification", ex); meSuis = false; }
            try { ServiceIdentifie?.Invoke(nom, identite0); }
            catch (Exception ex) { Journal.Incident($"canal « {nom} » : identification", ex); }
            // Stop is called outside the identification, so the service is dismissed only after
            // every subscriber has seen its identity.
            if (meSuis) Stop();
        });
    }

    Thread? _ecrivain;

    /// <summary>La file d'envoi, consommée par un seul fil d'écriture.</summary>
    readonly Channel<Envoi> _aEcrire = Channel.CreateUnbounded<Envoi>(
        new UnboundedChannelOptions { SingleReader = true });
    int _nextId;
    int _clones;
    int _arrets;
    volatile bool _disposed;

    internal int ClonesFaits => Volatile.Read(ref _clones);
    internal int LignesLues => Volatile.Read(ref _lignesLues);
    int _lignesLues;

    /// <summary>Les envois partent par une file : le processus n'est créé
    /// qu'à l'écriture, l'enveloppe se compose dans le fil de l'expéditeur,
    /// et deux envois concurrents ne peuvent pas se mêler sur le tuyau. La
    /// requête est inscrite avant sa mise en file ; un dépôt refusé défait
    /// l'inscription.</summary>
    public async Task<JsonElement> RequestAsync(string method, object? @params = null, Func<string, bool>? isTerminal = null,
                                                Action<JsonElement>? onEvent = null,
                                                Func<string, bool>? evenementsVoulus = null,
                                                int timeoutMs = 30000, bool killOnCancel = false,
                                                CancellationToken cancel = default, bool keepAliveOnEvents = false)
    {
        var id = default(int);

        var pending = new Pending
        {
            IsTerminal = isTerminal ?? (_ => true),
            OnEvent = onEvent,
            Veut = evenementsVoulus,
        };

        // Le payload est sérialisé tout de suite — le code appelant peut
        // réutiliser ses objets sans savoir que la file existe.
        var corps = @params is null ? null : JsonSerializer.Serialize(@params);

        lock (_lock)
        {
            // The id is assigned and registered under _lock, in the same step as queuing, so ids
            // reach the writer in increasing order and the read loop can find the request before
            // its reply arrives. ++_nextId starts at 1, so ordinary requests never take id 0,
            // which is reserved for the opening ping.
            _pending[id = ++_nextId] = pending;
            var envoi = new Envoi(Enveloppe(id, method, corps), PeutDemarrer: true, Id: id);
            if (!MettreEnFile(in envoi))
            {
                _pending.TryRemove(id, out _);
                throw new ObjectDisposedException(nameof(ServiceChannel));
            }
        }

        // L'annulation retire la requête ; si demandé, elle arrête aussi le
        // service.
        using var inscription = cancel.Register(() =>
        {
            if (_pending.TryRemove(id, out var p)) p.Done.TrySetCanceled();
            // killOnCancel stops the whole service, which also fails every other request in flight
            // on this channel.
            if (killOnCancel) Stop();
        });

        // With NoTimeout the wait ends only by a reply, cancellation, a stop or the service's
        // exit, all of which complete Done.
        if (timeoutMs == NoTimeout)
        {
            var reponse = await pending.Done.Task.ConfigureAwait(false);
            LeServiceARepondu(method);
            return reponse;
        }

        // Task.Delay gets the cancel token, so cancellation wakes this wait at once; the
        // ThrowIfCancellationRequested just after turns that into an OperationCanceledException
        // rather than a timeout.
        // keepAliveOnEvents: each intermediate event restarts the timeout.
        Task done;
        long Silence() => Environment.TickCount64 - Interlocked.Read(ref pending.DernierSigne);
        do
        {
            var delai = keepAliveOnEvents ? (int)Math.Max(1, timeoutMs - Silence()) : timeoutMs;
            done = await Task.WhenAny(pending.Done.Task, Task.Delay(delai, cancel)).ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
        } while (keepAliveOnEvents && !ReferenceEquals(done, pending.Done.Task) && Silence() < timeoutMs);
        if (!ReferenceEquals(done, pending.Done.Task))
        {
            // The entry is removed before ApresExpiration, so a late reply to this id is treated
            // as an orphan line and not as a success.
            _pending.TryRemove(id, out _);
            await ApresExpiration(method, timeoutMs).ConfigureAwait(false);
            throw new TimeoutException($"le service « {_name} » n'a pas répondu à « {method} » en {timeoutMs} ms");
        }
        var r = await pending.Done.Task.ConfigureAwait(false);
        LeServiceARepondu(method);
        return r;
    }

    bool MettreEnFile(in Envoi envoi)
    {
        // The writer thread is created lazily under _lock, so at most one exists for each channel;
        // it lives as long as the channel, through restarts.
        if (_ecrivain is null)
        {
            // Un fil dédié à l'écriture : une écriture bloquée ne retient
            // pas l'expéditeur.
            _ecrivain = new Thread(BoucleEcriture) { IsBackground = true, Name = "core-" + _name + "-writer" };
            _ecrivain.Start();
        }
        return _aEcrire.Writer.TryWrite(envoi);
    }

    void BoucleEcriture()
    {
        var lecteur = _aEcrire.Reader;
        // Le fil de l'écriture ne porte que le retrait de la file.
        while (true)
        {
            // The writer blocks synchronously on its own thread; a false result or an exception
            // means the queue has been completed by Dispose, and the thread ends.
            try { if (!lecteur.WaitToReadAsync().AsTask().GetAwaiter().GetResult()) return; }
            catch { return; } // disposed
            while (lecteur.TryRead(out var env))
                Ecrire(env); // la requête part ici, pas à la mise en file
        }
    }

    /// <summary>Écrit un envoi sur le tuyau voulu : sa cible s'il en a une,
    /// sinon le service en place, démarré au besoin si l'envoi le
    /// permet.</summary>
    void Ecrire(Envoi envoi)
    {
        // A request whose id is no longer in _pending has already been failed, cancelled or timed
        // out; it is dropped here instead of being written. Id 0 skips this check because
        // notifications and the ping both carry id 0 and are never registered at this point.
        if (envoi.Id != IdDIdentification && !_pending.ContainsKey(envoi.Id)) return; // échec déjà signalé
        Tuyau tuyau;
        try
        {
            var vivant = Volatile.Read(ref _tuyau); // le processus peut avoir quitté
            if (envoi.Cible is { } visee)
            {
                // L'envoi vise un tuyau précis : s'il est sorti, la requête
                // échoue plutôt que de partir vers un autre.
                if (!visee.EstVivant)
                {
                    EchouerRequete(envoi.Id, new OperationCanceledException("déjà sorti"));
                    return;
                }
                tuyau = visee;
            }
            else if (vivant is not null && vivant.EstVivant)
            {
                tuyau = vivant;
            }
            else if (!envoi.PeutDemarrer)
            {
                // Cet envoi ne lance pas de service.
                return;
            }
            else
            {
                tuyau = Demarrer();
            }
        }
        catch (Exception ex) { EchouerRequete(envoi.Id, ex); return; }

        try
        {
            tuyau.Entree.WriteLine(envoi.Ligne);
            tuyau.Entree.Flush();
        }
        catch (Exception ex) { EchouerRequete(envoi.Id, ex); }
    }

    void EchouerRequete(int id, Exception ex)
    {
        // Id 0 never fails a request: notifications are queued with Id 0 and aren't registered,
        // and a write failure must not fail the ping's own entry.
        if (id != IdDIdentification && _pending.TryRemove(id, out var p)) p.Done.TrySetException(ex);
    }

    /// <summary>Une ligne du service qui ne suit pas le protocole : signalée
    /// une seule fois, la lecture continue.</summary>
    static void SignalerDivergence(string quoi)
    {
        if (Interlocked.Exchange(ref _divergenceSignalee, 1) == 0)
            Journal.Ecrire("service", $"ligne du service ignorée — {quoi}. Version de protocole divergente ? La boucle de lecture continue.");
    }


    /// <summary>Ce qu'il faut savoir d'une ligne arrivante pour la trier :
    /// est-elle reconnue, son id, son événement.</summary>
    internal readonly record struct LigneDuService(bool Reconnue, int Id, string Evenement)
    {
        public static LigneDuService Aucune => default;
    }

    /// <summary>Trie une ligne brute ; une ligne non JSON n'est pas
    /// reconnue.</summary>
    internal static LigneDuService TrierLigne(string ligne)
    {
        JsonDocument document;
        try { document = JsonDocument.Parse(ligne); }
        catch (JsonException) { return LigneDuService.Aucune; }
        using (document)
            return TrierElement(document.RootElement);
    }

    /// <summary>Trie un objet JSON : il faut un « id » entier et un
    /// « event » chaîne.</summary>
    internal static LigneDuService TrierElement(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return LigneDuService.Aucune;
        if (!root.TryGetProperty("id", out var id)) return LigneDuService.Aucune;
        if (!root.TryGetProperty("event", out var evenement)) return LigneDuService.Aucune;
        // TryGetInt32 rejects fractions and values outside int range, so such an id is reported as
        // a divergence rather than being rounded.
        if (id.ValueKind != JsonValueKind.Number || !id.TryGetInt32(out var valeur))
        {
            SignalerDivergence($"« id » n'est pas un entier ({id.ValueKind})");
            return LigneDuService.Aucune;
        }
        if (evenement.ValueKind != JsonValueKind.String)
        {
            SignalerDivergence($"« event » n'est pas une chaîne ({evenement.ValueKind})");
            return LigneDuService.Aucune;
        }
        return new LigneDuService(true, valeur, evenement.GetString() ?? "");
    }

    /// <summary>La boucle de lecture : chaque ligne est triée puis remise,
    /// dans l'ordre, à la requête qui l'attend. À la fin du flux, les
    /// requêtes en attente échouent.</summary>
    void BoucleLecture(Tuyau tuyau)
    {
        // L'ordre des événements d'un service est un contrat : la boucle de
        // lecture dépose chaque ligne dans une file bornée (attente quand
        // elle est pleine) tenue par un fil dédié qui la remet à ses
        // destinataires.
        var repartition = Channel.CreateBounded<Livraison>(new BoundedChannelOptions(CapaciteDistribution)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait,
        });
        var fil = new Thread(() => BoucleDistribution(repartition.Reader))
        {
            IsBackground = true,
            Name = "core-" + _name + "-dispatch",
        };
        fil.Start();

        try
        {
            string? ligne;
            while ((ligne = tuyau.Sortie.ReadLine()) is not null)
            {
                System.Threading.Interlocked.Increment(ref _lignesLues);
                JsonDocument document;
                try { document = JsonDocument.Parse(ligne); }
                catch (JsonException) { continue; } // ligne non JSON Lines
                using (document)
                {
                    var evenement = document.RootElement;
                    var tri = TrierElement(evenement);
                    if (!tri.Reconnue)
                        continue;

                    if (!_pending.TryGetValue(tri.Id, out var pending))
                    {
                        // Aucune requête n'attend cet id.
                        Orphelin(tuyau, in tri, ligne);
                        continue;
                    }

                    // Le terminal part toujours ; les événements intermédiaires
                    // sont filtrés ici, dans le fil de lecture.
                    var terminal = tri.Evenement == "error" || pending.IsTerminal(tri.Evenement);
                    Interlocked.Exchange(ref pending.DernierSigne, Environment.TickCount64);
                    if (terminal)
                    {
                        _pending.TryRemove(tri.Id, out _);
                    }
                    else if (!(pending.Veut?.Invoke(tri.Evenement) ?? true))
                    {
                        continue; // jeté dans le fil de lecture, sans copie
                    }

                    System.Threading.Interlocked.Increment(ref _clones);
                    // Clone is needed because the document is disposed at the end of this using
                    // block, while the dispatch thread reads the element later.
                    Deposer(repartition.Writer, new Livraison(pending, evenement.Clone(), terminal));
                }
            }
        }
        catch { /* tué à la fin : le fil finit, tout ce qui reste part */ }

        // Plus de ligne : les lignes lues finissent d'arriver à leurs
        // clients dans l'ordre, avant l'échec des requêtes en attente.
        repartition.Writer.TryComplete();
        try { fil.Join(2000); } catch { }

        // Only the read loop whose tube is still in _tuyau clears the field and fails the waiting
        // requests; the loop of a dismissed tube ends quietly, because the requests in _pending
        // may belong to its successor.
        var lePrincipal = Interlocked.CompareExchange(ref _tuyau, null, tuyau) == tuyau;
        var code = tuyau.CodeDeSortie;
        Journal.Ecrire("service",
            $"canal « {_name} » : le service ({tuyau.Designation}) s'est arrêté" +
            (code is { } c ? $" (code {c})" : "") +
            (lePrincipal ? $" — {_pending.Count} requête(s) en vol." : " — après son congé."));
        if (lePrincipal)
            FailAll(new InvalidOperationException($"le service « {_name} » s'est arrêté sans répondre"));
    }

    /// <summary>L'écrivain attend la place dans la file : le service ne
    /// progresse pas plus vite que la distribution. Un dépôt qui échoue est
    /// perdu sans bruit.</summary>
    static void Deposer(System.Threading.Channels.ChannelWriter<Livraison> file, in Livraison livraison)
    {
        // TryWrite is the quick path; only when the queue is full does the read thread block on
        // WriteAsync. After TryComplete the write fails and the event is lost.
        if (file.TryWrite(livraison)) return;
        try { file.WriteAsync(livraison).AsTask().GetAwaiter().GetResult(); }
        catch { }
    }

    /// <summary>Le fil de distribution : les terminaux achèvent leur
    /// requête, les autres événements passent au rappel de la requête.</summary>
    static void BoucleDistribution(System.Threading.Channels.ChannelReader<Livraison> file)
    {
        while (true)
        {
            try { if (!file.WaitToReadAsync().AsTask().GetAwaiter().GetResult()) return; }
            catch { return; }
            while (file.TryRead(out var l))
            {
                // Callback exceptions are swallowed so that one faulty subscriber doesn't stop
                // delivery for every other request on this channel.
                if (l.Terminal) l.Requete.Done.TrySetResult(l.Evenement);
                else try { l.Requete.OnEvent?.Invoke(l.Evenement); } catch { }
            }
        }
    }

    /// <summary>Fait échouer toutes les requêtes en attente.</summary>
    void FailAll(Exception ex)
    {
        foreach (var id in _pending.Keys)
        {
            if (_pending.TryRemove(id, out var p))
                p.Done.TrySetException(ex);
        }
    }

    /// <summary>Une ligne sans requête en attente : une erreur est
    /// journalisée, un bye du service en place déclenche un diag.</summary>
    void Orphelin(Tuyau tuyau, in LigneDuService tri, string ligne)
    {
        if (tri.Evenement == "error")
        {
            // Un rebut de plusieurs milliers d'octets ne doit jamais remplir
            // le journal — on tronque l'aperçu, on ne cache pas le fait.
            var apercu = ligne.Length > LongueurBruteAuJournal
                ? ligne[..LongueurBruteAuJournal] + " […]" : ligne;
            Journal.Ecrire("service",
                $"canal « {_name} » : erreur sans requête en attente (id {tri.Id}) — {apercu}");
            return;
        }
        // Un bye d'un service qu'on n'a pas congédié, c'est le service qui
        // s'en va sans qu'on le lui ait demandé : le dire, et lui demander
        // son état.
        if (tri.Evenement != "bye" || Volatile.Read(ref _tuyau) != tuyau) return;
        Journal.Ecrire("service",
            $"canal « {_name} » : bye inattendu (id {tri.Id}) — le service s'en va sans qu'on le lui ait demandé.");
        DemanderDiagnostic("bye inattendu");
    }

    /// <summary>Demande son diag au service et le journalise. Best-effort,
    /// hors du fil appelant : le diag d'un service qui se meurt peut ne
    /// jamais revenir.</summary>
    internal void DemanderDiagnostic(string raison)
    {
        // Exchange from 0 to 1 lets only one diag run at a time; a second request while one is
        // running is dropped, not queued. The finally below puts the flag back.
        if (Interlocked.Exchange(ref _diagEnCours, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var tuyau = Volatile.Read(ref _tuyau);
                if (tuyau is null || !tuyau.EstVivant)
                {
                    Journal.Ecrire("service", $"diag « {_name} » indisponible ({raison}) : le service ne tourne plus.");
                    return;
                }
                JsonElement root;
                try
                {
                    // Here the diag is an ordinary request with a 3 s limit; because EstSecours
                    // covers "diag", its expiration sends no stop.
                    root = await RequestAsync("diag", isTerminal: ev => ev == "diag", timeoutMs: DelaiDeDiagMs)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Journal.Ecrire("service", $"diag « {_name} » indisponible ({raison}) : {ex.Message}");
                    return;
                }
                if (root.TryGetProperty("event", out var typ) && typ.ValueKind == JsonValueKind.String && typ.GetString() == "error")
                {
                    Journal.Ecrire("service", $"diag « {_name} » indisponible ({raison}) : "
                        + (root.TryGetProperty("message", out var msg) ? msg.ToString() : "refusé par le service"));
                    return;
                }
                Journal.Ecrire("service", $"diag « {_name} » ({raison}) : {Aplatir(root)}");
            }
            catch (Exception ex) { Journal.Incident("canal « " + _name + " » : diag", ex); }
            finally { System.Threading.Volatile.Write(ref _diagEnCours, 0); }
        });
    }

    /// <summary>Le diag comme ligne de journal lisible : tous les champs
    /// hors « id » et « event ».</summary>
    static string Aplatir(JsonElement diag)
    {
        if (diag.ValueKind != JsonValueKind.Object) return diag.ToString();
        var morceaux = diag.EnumerateObject()
            .Where(p => p.Name != "id" && p.Name != "event")
            .Select(p => p.Name + "=" + (p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText()));
        var reponse = string.Join(", ", morceaux);
        // A diag whose only fields are id and event is logged as "(rien à dire)" rather than as an
        // empty line.
        return reponse.Length == 0 ? "(rien à dire)" : reponse;
    }

    /// <summary>diag, stop et quit sont des requêtes de secours : elles ne
    /// touchent pas au compteur d'expirations.</summary>
    static bool EstSecours(string method) => method is "diag" or "stop" or "quit";

    /// <summary>Toute réponse à une requête ordinaire remet le compteur
    /// d'expirations à zéro.</summary>
    void LeServiceARepondu(string method)
    {
        if (EstSecours(method)) return;
        Volatile.Write(ref _expirations, 0);
    }

    /// <summary>Après une expiration : un stop est envoyé. Sans
    /// acquittement, le service est arrêté ; acquitté, il reste en place et
    /// deux expirations de suite déclenchent un diag.</summary>
    async Task ApresExpiration(string method, int timeoutMs)
    {
        if (EstSecours(method)) return;
        Journal.Ecrire("service", $"canal « {_name} » : « {method} » n'a pas répondu en {timeoutMs} ms — stop envoyé.");
        var acquitte = false;
        try
        {
            // The stop is itself a request through RequestAsync; EstSecours keeps its own timeout
            // from starting another stop, so there is no recursion.
            var root = await RequestAsync("stop", isTerminal: ev => ev == "stopped", timeoutMs: (int)DelaiDeStop.TotalMilliseconds)
                .ConfigureAwait(false);
            acquitte = root.TryGetProperty("event", out var typ)
                       && typ.ValueKind == JsonValueKind.String && typ.GetString() == "stopped";
        }
        catch { }
        if (!acquitte)
        {
            Journal.Ecrire("service", $"canal « {_name} » : le service n'a pas acquitté le stop en {DelaiDeStop.TotalSeconds:0} s — congédié, le suivant repartira d'un service neuf.");
            // The counter is reset because the next request will reach a new process, whose count
            // starts from zero.
            Volatile.Write(ref _expirations, 0);
            await ArreterAsync().ConfigureAwait(false);
            return;
        }
        Journal.Ecrire("service", $"canal « {_name} » : stop acquitté — le service reste en place.");
        // Sous le seuil de deux expirations de suite, pas de diag.
        if (Interlocked.Increment(ref _expirations) < 2) return;
        Volatile.Write(ref _expirations, 0);
        DemanderDiagnostic("deux expirations de suite");
    }

    public void Stop() => _ = ArreterAsync();

    /// <summary>Arrête le service : les requêtes en attente échouent, puis
    /// le processus reçoit quit et, s'il ne sort pas, est tué.</summary>
    public Task ArreterAsync() => Arreter(new OperationCanceledException($"service « {_name} » interrompu"));

    Task Arreter(Exception motif)
    {
        // La génération change avant tout : un démarrage en vol qui vient
        // d'ouvrir son tuyau le voit et l'abandonne.
        Interlocked.Increment(ref _arrets);
        // The tube is taken out of _tuyau before FailAll, so the read loop of this tube no longer
        // sees itself as the main one when its stream ends and won't fail requests sent to a later
        // service.
        var tuyau = Interlocked.Exchange(ref _tuyau, null);
        FailAll(motif);
        if (tuyau is null || !tuyau.EstVivant) return Task.CompletedTask;
        var tache = Eteindre(tuyau);
        // L'extinction est enregistrée jusqu'à sa fin, pour
        // AttendreLesExtinctions.
        Extinctions[tache] = 0;
        tache.ContinueWith(
            t => Extinctions.TryRemove(t, out _),
            TaskScheduler.Default);
        return tache;
    }

    /// <summary>Hors du verrou : quit passe par la file d'envoi, vers ce
    /// tuyau précis. On attend le bye ou la sortie du processus ; sans
    /// sortie, le service est tué avec son arbre.</summary>
    async Task Eteindre(Tuyau tuyau)
    {
        var chrono = System.Diagnostics.Stopwatch.StartNew();
        var pending = new Pending { IsTerminal = ev => ev == "bye" };
        try
        {
            int id;
            lock (_lock)
            {
                _pending[id = ++_nextId] = pending;
                // Cible pins quit to this tube: if it has already exited, Ecrire fails the request
                // rather than sending quit to a newly started service.
                var envoi = new Envoi(Enveloppe(id, "quit", null), PeutDemarrer: false, Id: id, Cible: tuyau);
                MettreEnFile(in envoi);
            }
            var delai = (int)DelaiDeQuit.TotalMilliseconds;
            // Exit is awaited on a pool thread because AttendreLaFin blocks for up to DelaiDeQuit
            // (2000 ms).
            var sortie = Task.Run(() => tuyau.AttendreLaFin(delai));
            // Le service dit adieu avant de quitter. Les deux conditions
            // sont bornées par le même délai : ni le service sourd ne bloque
            // l'extinction, ni l'adieu ne manque à une sortie lente.
            var arrivee = await Task.WhenAny(pending.Done.Task, sortie).ConfigureAwait(false);
            var bye = false;
            if (ReferenceEquals(arrivee, pending.Done.Task))
            {
                try { await pending.Done.Task.ConfigureAwait(false); bye = true; }
                catch { }
            }
            _pending.TryRemove(new KeyValuePair<int, Pending>(id, pending));
            // After a bye the process gets a second 2000 ms to exit, so the worst case before a
            // kill is about 4 s: 2 s for the bye or exit, then 2 s more.
            var progresse = await sortie.ConfigureAwait(false) || (bye && await Task.Run(() => tuyau.AttendreLaFin(delai)).ConfigureAwait(false));
            if (progresse)
            {
                Journal.Ecrire("service", $"canal « {_name} » : service ({tuyau.Designation}) éteint sur quit en {chrono.ElapsedMilliseconds} ms" + (bye ? "." : " — sans bye."));
                return;
            }
            // Congédié sans partir : tué avec son arbre.
            Interlocked.Increment(ref _servicesTues);
            Journal.Ecrire("service", $"canal « {_name} » : le service ({tuyau.Designation}) n'a pas quitté en {chrono.ElapsedMilliseconds} ms" + (bye ? " malgré son bye" : " (pas de bye)") + " — tué avec son arbre.");
            tuyau.Tuer();
        }
        catch (Exception ex) { Journal.Incident("canal « " + _name + " » : extinction", ex); tuyau.Tuer(); }
    }

    /// <summary>Une ligne JSON : id, méthode, et les paramètres s'il y en
    /// a.</summary>
    static string Enveloppe(int id, string method, string? corps)
        => corps is null
            ? $"{{\"id\":{id},\"method\":{JsonSerializer.Serialize(method)}}}"
            : $"{{\"id\":{id},\"method\":{JsonSerializer.Serialize(method)},\"params\":{corps}}}";

    /// <summary>Envoi sans attente de réponse, même enveloppe JSON Lines
    /// (les notifications portent aussi un id). Best-effort : une
    /// notification ne relance pas un service arrêté. Pas inscrite en
    /// attente. Passe par la file d'envoi : deux écritures ne peuvent pas
    /// se mêler.</summary>
    public void Notify(string method, object? @params = null)
    {
        var corps = @params is null ? null : JsonSerializer.Serialize(@params);
        lock (_lock)
        {
            // Un service arrêté ne se relance pas pour la recevoir.
            if (_ecrivain is null)
            {
                var v = Volatile.Read(ref _tuyau);
                if (v is null || !v.EstVivant) return;
            }
            var id = ++_nextId;
            // Id is 0 in the envelope of the queue, not the wire id: the writer then skips the
            // "already failed" check and a failed write is dropped without touching _pending.
            var envoi = new Envoi(Enveloppe(id, method, corps), PeutDemarrer: false, Id: 0);
            MettreEnFile(in envoi);
        }
    }

    /// <summary>Arrête le service et ferme la file d'envoi.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        // _disposed is set before Arreter, so a Demarrer in progress sees it under _demarrage and
        // kills the tube it has just opened.
        _disposed = true;
        Arreter(new ObjectDisposedException(nameof(ServiceChannel)));
        // The send queue is completed after Arreter has queued quit; the writer still drains the
        // items queued before it stops.
        _aEcrire.Writer.TryComplete();
    }

    readonly record struct Envoi(string Ligne, bool PeutDemarrer, int Id, Tuyau? Cible = null);

    /// <summary>Un événement à remettre à sa requête.</summary>
    readonly record struct Livraison(Pending Requete, JsonElement Evenement, bool Terminal);

    /// <summary>Une requête en attente de sa réponse.</summary>
    sealed class Pending
    {
        public Action<JsonElement>? OnEvent;
        public Func<string, bool>? Veut;
        public Func<string, bool> IsTerminal = _ => true;
        public long DernierSigne = Environment.TickCount64;
        public readonly TaskCompletionSource<JsonElement> Done =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

}
