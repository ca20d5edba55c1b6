/*
 * Sets a single view model as the control's data context, re-raises that model's continue and
 * cancel requests as the control's Confirmed and Cancelled events, and hands content lists
 * straight to the model.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Dallenex.Windows.Views.Packs
{
    public partial class PackComposerView : UserControl
    {
        public PackComposerViewModel Model { get; } = new PackComposerViewModel();

        public event Action<PackComposerSelection>? Confirmed;
        public event Action? Cancelled;

        public PackComposerView()
        {
            InitializeComponent();
            DataContext = Model;
            // Confirmed is read each time the model raises its request, so handlers attached after
            // construction still receive the selection.
            Model.ContinueRequested += choix => Confirmed?.Invoke(choix);
            Model.CancelRequested   += ()    => Cancelled?.Invoke();
        }

        /// <summary>
        /// The six lists are passed unchanged, in the same order Load takes them.
        /// </summary>
        public void SetContents(
            IReadOnlyList<PackComposerPlace> lieuxEtudes, IReadOnlyList<PackComposerItem> etudes,
            IReadOnlyList<PackComposerPlace> lieuxExercices, IReadOnlyList<PackComposerItem> exercices,
            IReadOnlyList<PackComposerPlace> lieuxParties, IReadOnlyList<PackComposerGame> parties)
            => Model.Load(lieuxEtudes, etudes, lieuxExercices, exercices, lieuxParties, parties);

    }
}
