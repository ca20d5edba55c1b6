/*
 * Shows the progress of a batch run from a state object that the caller rebuilds and passes in.
 * Each call to SetState redraws the counter, the overall bar, and the completed, current and
 * pending sections. Stopping takes two steps: the queue button opens an alert, and only confirming
 * it raises CancelRequested. The caller then sends a state with StopRequested set, which hides the
 * button and shows the stopping note.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Sheets;

public partial class BatchProgressSheet : UserControl
{
    public event Action? CancelRequested;
    public event Action? Closed;

    /// <summary>
    /// Both collections are bound once in the constructor and then only cleared and refilled, so
    /// the lists never need rebinding.
    /// </summary>
    private readonly ObservableCollection<BatchCompletedItem> _completed = new();
    private readonly ObservableCollection<BatchPendingItem> _pending = new();

    public BatchProgressSheet()
    {
        InitializeComponent();
        CompletedRows.ItemsSource = _completed;
        PendingRows.ItemsSource = _pending;
        SetState(new BatchProgressState()); // état neutre
    }

    // ── Mise à jour unique de l'affichage à partir d'un état immuable ──
    public void SetState(BatchProgressState state)
    {
        var done = state.Completed.Count;

        // Compteur : somme exacte ; « terminé » devient vert net
        var allDone = !state.IsRunning && state.Total > 0;
        CounterText.Text = state.IsRunning
            ? $"{done} / {state.Total}"
            : allDone ? Loc.T("Feuilles.TermineSur", done, state.Total) : Loc.T("Feuilles.AucuneAnalyseCours");
        CounterText.Classes.Set("encours", state.IsRunning);
        CounterText.Classes.Set("termine", allDone);

        // Barre globale : progression continue fichier par fichier
        OverallBar.IsVisible = state.Total > 0;
        OverallBar.Value = OverallProgress(done, state.Total, state.IsRunning, state.CurrentProgress);

        // Terminés : liste reconstruite à chaque état
        _completed.Clear();
        foreach (var it in state.Completed) _completed.Add(it);
        CompletedSection.IsVisible = _completed.Count > 0;

        // En cours : un seul élément ; disparaît à la fin
        InProgressSection.IsVisible = state.CurrentName is not null;
        // When CurrentName is null the old name and percent stay in place, but the section holding
        // them is hidden.
        if (state.CurrentName is { } n)
        {
            CurrentNameText.Text = n;
            // The cast truncates, so 0.999 shows as 99 %.
            CurrentPercentText.Text = ((int)(state.CurrentProgress * 100)).ToString(CultureInfo.InvariantCulture) + " %";
        }

        // En attente : éléments qui suivent l'élément en cours
        _pending.Clear();
        foreach (var it in state.PendingAfterCurrent) _pending.Add(it);
        PendingSection.IsVisible = _pending.Count > 0;
        PendingHeader.Text = Loc.T("Feuilles.EnAttenteN", _pending.Count);

        // Contrôles : Arrêter sous confirmation ; arrêt demandé = message
        CancelQueueButton.IsVisible = state.IsRunning && !state.StopRequested;
        StoppingNote.IsVisible = state.StopRequested;
    }

    /// <summary>
    /// Counts the running file as a fraction of one slot, e.g. done 2 of 4 at 0.5 gives 0.5 + 0.125
    /// = 0.625; the result is capped at 1 and is 0 when total is zero or negative.
    /// </summary>
    internal static double OverallProgress(int done, int total, bool isRunning, double currentProgress)
        => total <= 0 ? 0 : Math.Min(1d, done / (double)total + (isRunning ? currentProgress / total : 0d));

    private IBrush? Find(string key)
        => this.TryFindResource(key, out var r) ? r as IBrush : null;

    // ── Arrêt : jamais immédiat ──
    private void OnAskCancel(object? sender, RoutedEventArgs e) => CancelAlert.IsVisible = true;
    private void OnDismissAlert(object? sender, RoutedEventArgs e) => CancelAlert.IsVisible = false;

    /// <summary>
    /// Closes the alert before raising the event, so handlers see the sheet without it.
    /// </summary>
    private void OnConfirmCancel(object? sender, RoutedEventArgs e)
    {
        CancelAlert.IsVisible = false;
        CancelRequested?.Invoke();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Closed?.Invoke();

    public sealed class BatchProgressState
    {
        public int Total { get; init; }
        public bool IsRunning { get; init; }
        public string? CurrentName { get; init; }
        public double CurrentProgress { get; init; }
        public bool StopRequested { get; init; }
        /// <summary>
        /// The empty defaults let SetState loop over the lists without null checks when a state
        /// leaves them unset.
        /// </summary>
        public IReadOnlyList<BatchCompletedItem> Completed { get; init; } = Array.Empty<BatchCompletedItem>();
        public IReadOnlyList<BatchPendingItem> PendingAfterCurrent { get; init; } = Array.Empty<BatchPendingItem>();
    }
}
