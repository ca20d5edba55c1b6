using System;

namespace Dallenex.Windows.Services;

/// <summary>
/// Empêche l'inondation du journal lorsque la même erreur est renvoyée à grande vitesse.
/// </summary>
/// <remarks>
/// <para>
/// Le principe est délibérément modeste. Passé <c>maximum</c> lignes à l'intérieur d'une
/// même fenêtre, les lignes excédentaires sont sautées et comptées ; à la fin de la fenêtre, une
/// seule ligne de synthèse est écrite, puis le décompte repart de zéro. On ne masque donc ni
/// l'erreur ni son nombre : le journal reste honnête, il cesse seulement d'être illisible.
/// </para>
/// </remarks>
internal sealed class DebitDeJournal
{
    private readonly string _categorie;
    private readonly string _prefixe;
    private readonly int _maximum;
    private readonly TimeSpan _fenetre;
    private readonly Func<DateTime> _horloge;
    private readonly object _verrou = new();

    private DateTime _debutDeFenetre;
    private int _ecrites;
    private int _supprimees;

    /// <param name="categorie">Catégorie transmise à <see cref="Journal.Ecrire"/>.</param>
    /// <param name="prefixe">Préfixe posé devant le message lors du résumé (« Maia — … »).</param>
    /// <param name="maximum">Lignes admises par fenêtre.</param>
    /// <param name="fenetre">Durée d'une fenêtre.</param>
    /// <param name="horloge">remplaçable pour les tests ; <c>DateTime.UtcNow</c> par défaut.</param>
    public DebitDeJournal(string categorie, string prefixe, int maximum, TimeSpan fenetre,
        Func<DateTime>? horloge = null)
    {
        _categorie = categorie;
        _prefixe = prefixe;
        _maximum = maximum;
        _fenetre = fenetre;
        _horloge = horloge ?? (() => DateTime.UtcNow);
        _debutDeFenetre = _horloge();
    }

    /// <summary>
    /// Inscrit <paramref name="message"/> dans la limite des lignes autorisées ; au-delà, le compte
    /// seulement est tenu pour le résumé.
    /// </summary>
    public void Ecrire(string message)
    {
        string? synthese = null;
        var inscrire = false;

        // Counters are shared between concurrent callers; every read and reset of the window state
        // happens under this lock.
        lock (_verrou)
        {
            var maintenant = _horloge();
            // A window only rolls over when a call arrives, so the summary of a quiet period is
            // written late, at the next call or at Solder.
            if (maintenant - _debutDeFenetre >= _fenetre)
            {
                // The pending summary is taken before the counter resets, so suppressed lines from
                // the old window are reported once, ahead of the new window's first line.
                synthese = Solde();
                _debutDeFenetre = maintenant;
                _ecrites = 0;
            }

            // With maximum set to zero or below, every line is counted as suppressed and only
            // summaries reach the journal.
            if (_ecrites < _maximum) { _ecrites++; inscrire = true; }
            else _supprimees++;
        }

        // Les écritures ont lieu hors de la section critique.
        if (synthese is not null) Journal.Ecrire(_categorie, synthese);
        // Summary and message are written outside the lock, so two threads may interleave their
        // lines in the journal.
        if (inscrire) Journal.Ecrire(_categorie, $"{_prefixe} {message}");
    }

    /// <summary>
    /// Inscrit la synthèse en attente sans attendre la fin de la fenêtre, pour qu'aucun compte ne
    /// reste muet.
    /// </summary>
    public void Solder()
    {
        string? synthese;
        // Solder leaves the window start and the written count untouched; only the suppressed
        // count is cleared.
        lock (_verrou) synthese = Solde();
        if (synthese is not null) Journal.Ecrire(_categorie, synthese);
    }

    /// <summary>Remet le compteur à zéro et retourne le texte de bilan, ou <c>null</c> s'il n'y a rien à dire.</summary>
    private string? Solde()
    {
        // Returning null when nothing was suppressed keeps the journal free of empty summaries.
        if (_supprimees == 0) return null;
        // For example, 40 skipped lines with maximum 5 and a 10 s window give "… 40 ligne(s)
        // supprimée(s) — plus de 5 par 10 s."
        var texte = $"{_prefixe} … {_supprimees} ligne(s) supprimée(s) — plus de {_maximum} " +
                    $"par {_fenetre.TotalSeconds:0} s.";
        _supprimees = 0;
        return texte;
    }
}
