using System;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Dallenex.Windows.Views;

/// <summary>
/// Coalesces repeated requests into one pass at the end of a window.
///
/// The window is <i>trailing</i>, not leading: however many times
/// <see cref="Demander"/> is called while the timer runs, one pass runs once it
/// elapses, and whatever arrives during that pass runs after it rather than being
/// dropped.
///
/// Runs on the Avalonia dispatcher thread, which is why the flags below carry no
/// lock. A request from any other thread has to marshal there first.
/// </summary>
public sealed class Coalesceur
{
    private readonly Func<Task> _passe;
    private readonly TimeSpan _fenetre;
    private readonly bool _premiereImmediate;
    private readonly Func<bool>? _abandonne;

    bool _premiereFaite;
    bool _armee;
    bool _enCours;
    bool _redemandee;

    public Coalesceur(Func<Task> passe, TimeSpan fenetre, bool premiereImmediate = false,
        Func<bool>? abandonne = null)
    {
        _passe = passe;
        _fenetre = fenetre;
        _premiereImmediate = premiereImmediate;
        _abandonne = abandonne;
    }

    /// Synchronous passes, for callers with nothing awaitable to do.
    public Coalesceur(Action passe, TimeSpan fenetre, bool premiereImmediate = false,
        Func<bool>? abandonne = null)
        : this(() => { passe(); return Task.CompletedTask; }, fenetre, premiereImmediate, abandonne)
    { }

    /// <summary>How many passes have run.</summary>
    public int Passes { get; private set; }

    /// <summary>
    /// Forgets the first-request-immediate latch, so the next request runs at once
    /// again.
    /// </summary>
    public void Reinitialiser()
    {
        _premiereFaite = false;
    }

    public void Demander()
    {
        // With the latch set, the first request skips the window and runs at once; later requests
        // are coalesced.
        if (_premiereImmediate && !_premiereFaite)
        {
            _premiereFaite = true;
            Executer();
            return;
        }

        // A request during a pass is noted and replayed when it ends, not lost.
        if (_enCours)
        {
            _redemandee = true;
            return;
        }

        // A timer is already armed, so this request folds into that pass.
        if (_armee)
        {
            return;
        }

        _armee = true;
        Avalonia.Threading.DispatcherTimer.RunOnce(Echeance, _fenetre);
    }

    /// <summary>
    /// The end of the window: runs the pass unless the caller says it has been
    /// abandoned. <see cref="DispatcherTimer.RunOnce"/> cannot be stopped once
    /// armed, so the check happens here.
    /// </summary>
    private void Echeance()
    {
        // Cleared before the abandon check, so a later request can arm a new timer even when this
        // one was dropped.
        _armee = false;

        if (_abandonne is not null && _abandonne())
        {
            return;
        }

        Executer();
    }

    private void Executer()
    {
        _enCours = true;
        // Not awaited; Passer clears the running flag and replays any queued request when the pass
        // completes.
        Passer();
    }

    private async Task Passer()
    {
        try
        {
            Passes++;
            await _passe();
        }
        finally
        {
            _enCours = false;
            // In the finally block, so a throwing pass still clears the running flag and honours a
            // request made meanwhile.
            if (_redemandee)
            {
                _redemandee = false;
                Demander();
            }
        }
    }

    /// <summary>The window for engine-driven refreshes.</summary>
    public static readonly TimeSpan FenetreMoteur = TimeSpan.FromMilliseconds(120);

    /// <summary>The buffer's own window is about the same beat.</summary>
    public static readonly TimeSpan FenetreMagasin = TimeSpan.FromMilliseconds(100);
}
