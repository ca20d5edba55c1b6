using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dallenex.Windows.Services.Library;

// Une étude qui atteint la position cherchée, avec les coups joués depuis cette position.
public readonly record struct StudyHit(
    Guid StudyId,
    string Titre,
    IReadOnlyList<string> Coups);

/// <summary>
/// Index en mémoire des positions atteintes dans les études de la bibliothèque.
/// Il se reconstruit quand le nombre d études ou leur dernière date de modification change.
/// </summary>
public sealed class StudyPositionIndex
{
    /// <summary>
    /// Null leaves the index empty: ConstruireLocked then marks it loaded with the stamp and every
    /// query finds nothing.
    /// </summary>
    private readonly PgnReplay? _replay;

    /// <param name="replay">La rediffusion qui produit les positions d un PGN.</param>
    /// <remarks>Sans rediffusion, l index reste vide.</remarks>
    public StudyPositionIndex(PgnReplay? replay) => _replay = replay;
    private readonly FenIndex _index = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    private Dictionary<Guid, string> _titres = new();

    private bool _charge;
    private string _tampon;

    /// <summary>Vrai pendant la reconstruction de l index.</summary>
    public bool EnConstruction { get; private set; }

    /// <summary>
    /// Reconstruit l index si les études ont changé, puis renvoie les études qui atteignent
    /// la position, triées par titre.
    /// </summary>
    public async Task<List<StudyHit>> TrouverAsync(
        string fen,
        IReadOnlyList<StudyEntry> etudes,
        CancellationToken cancel = default)
    {
        // One query or rebuild at a time, so _index, _titres and _tampon are never read while a
        // rebuild replaces them.
        await _gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            // The stamp is only count and latest date: an edit that keeps both, or a removal that
            // leaves the newest date unchanged, does not trigger a rebuild.
            var tampon = Tampon(etudes);

            // Reconstruction à la première interrogation, ou quand le contenu a changé.
            if (!_charge || _tampon != tampon)
            {
                await ConstruireLocked(etudes, tampon, cancel).ConfigureAwait(false);
            }

            // The lookup only yields info for ids in _titres, so hits come only from studies whose
            // file was read and replayed during the last rebuild.
            var matches = _index.Matches(
                fen,
                id => _titres.ContainsKey(id)
                    ? new IndexedGameInfo(id, "*", null, null, null)
                    : null,
                null,
                null,
                true);

            // Une étude peut atteindre la position par plusieurs coups : les résultats sont
            // regroupés par étude.
            var parEtude = new Dictionary<Guid, List<string>>();
            foreach (var move in matches.Moves)
            foreach (var source in move.Sources)
            {
                // The first move seen for a study creates its list; later moves from the same
                // study are appended to it.
                if (!parEtude.TryGetValue(source.GameId, out var coups))
                {
                    parEtude[source.GameId] = coups = new List<string>();
                }

                // A move is added once per source entry, so a study reaching the position several
                // times by the same move lists it several times.
                coups.Add(move.San);
            }

            return parEtude
                .Select(kv => new StudyHit(
                    StudyId: kv.Key,
                    Titre: _titres.GetValueOrDefault(kv.Key, ""),
                    Coups: kv.Value))
                .OrderBy(h => h.Titre, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Nombre d études et dernière date de modification : la signature du contenu indexé.
    /// </summary>
    private static string Tampon(IReadOnlyList<StudyEntry> etudes)
    {
        // An empty list gives "0" because Max would throw on an empty sequence.
        if (etudes.Count == 0) return "0";
        var dernier = etudes.Max(e => e.ModifiedAt);

        // For example, 3 studies with a latest change at 12345 ticks give "3|12345".
        return $"{etudes.Count}|{dernier.Ticks}";
    }

    private async Task ConstruireLocked(
        IReadOnlyList<StudyEntry> etudes,
        string tampon,
        CancellationToken cancel)
    {
        // Sans rediffusion, rien à indexer : l index est tenu pour chargé.
        if (_replay is null)
        {
            _charge = true;
            _tampon = tampon;
            return;
        }

        EnConstruction = true;
        try
        {
            // The index is cleared before the loop, so a cancellation or failure mid-build leaves
            // it partial while _charge and _tampon keep their old values, forcing a rebuild on the
            // next query.
            _index.Clear();
            var titres = new Dictionary<Guid, string>(etudes.Count);

            foreach (var etude in etudes)
            {
                cancel.ThrowIfCancellationRequested();

                string pgn;
                try
                {
                    using var flux = LibraryJson.OuvrirEnLecture(etude.FilePath);
                    using var lecteur = new StreamReader(flux);
                    pgn = await lecteur.ReadToEndAsync(cancel).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it is not swallowed by the catch-all that
                    // follows.
                    throw;
                }
                catch
                {
                    // An unreadable study file is skipped and does not stop the rest of the
                    // rebuild.
                    continue;
                }

                IReadOnlyList<PlyOccurrence> occurrences;
                try
                {
                    occurrences = await _replay(pgn, cancel).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // A PGN that fails to replay is skipped the same way; that study just never
                    // matches.
                    continue;
                }

                _index.AddGame(etude.Id, occurrences);
                titres[etude.Id] = etude.Title;
            }

            // Titles are swapped in one assignment after the loop, so lookups never see a
            // half-filled dictionary.
            _titres = titres;
            _charge = true;
            _tampon = tampon;
        }
        finally
        {
            EnConstruction = false;
        }
    }
}
