/*
 * Lists a study's snapshots and turns clicks into events for an owner to act on; the sheet itself
 * never creates, restores or deletes anything. The owner pushes data in through SetStudyTitle,
 * SetSnapshots and SetError, and listens to the four events. Restore and delete take two steps: a
 * row button stores the item in a pending field and shows an alert, and only that alert's confirm
 * handler raises the event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Dallenex.Windows.Views.Sheets
{
    public partial class StudySnapshotsSheet : UserControl
    {
        public event Action<string>? CreateRequested;
        public event Action<StudySnapshotItem>? RestoreRequested;
        public event Action<StudySnapshotItem>? DeleteRequested;
        public event Action? Closed;

        private readonly ObservableCollection<StudySnapshotItem> _snapshots =
            new ObservableCollection<StudySnapshotItem>();

        private StudySnapshotItem? _pendingRestore;
        private StudySnapshotItem? _pendingDelete;

        public StudySnapshotsSheet()
        {
            InitializeComponent();
            Snapshots.ItemsSource = _snapshots;
            // Starting with an empty list shows the empty-state panel and hides the list before
            // any data arrives.
            SetSnapshots(Array.Empty<StudySnapshotItem>());
        }

        public void SetStudyTitle(string title)
        {
            StudyTitleText.Text = title;
        }

        /// <summary>
        /// Replaces the whole list. ShowSeparator is written onto the caller's own items so that
        /// only the last row has no divider: with three items the flags become true, true, false.
        /// </summary>
        public void SetSnapshots(IReadOnlyList<StudySnapshotItem> snapshots)
        {
            _snapshots.Clear();
            for (int i = 0; i < snapshots.Count; i++)
            {
                var item = snapshots[i];
                item.ShowSeparator = i < snapshots.Count - 1;
                _snapshots.Add(item);
            }

            bool empty = _snapshots.Count == 0;
            EmptyState.IsVisible = empty;
            ListScroller.IsVisible = !empty;
        }

        public void ClearLabel()
        {
            LabelBox.Text = string.Empty;
        }

        /// <summary>
        /// A null or empty message clears the text and hides the error line.
        /// </summary>
        public void SetError(string message)
        {
            ErrorText.Text = message ?? string.Empty;
            ErrorLine.IsVisible = !string.IsNullOrEmpty(message);
        }

        private void OnCreate(object? sender, RoutedEventArgs e)
        {
            // A label that is blank after trimming is passed on as null rather than as an empty
            // string.
            string label = (LabelBox.Text ?? string.Empty).Trim();
            CreateRequested?.Invoke(label.Length == 0 ? null : label);
        }

        private void OnAskRestore(object? sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is its row's item, and clicks from any other source
            // are ignored.
            if (sender is Control c && c.DataContext is StudySnapshotItem item)
            {
                _pendingRestore = item;
                RestoreAlert.IsVisible = true;
            }
        }

        private void OnDismissRestore(object? sender, RoutedEventArgs e)
        {
            _pendingRestore = null;
            RestoreAlert.IsVisible = false;
        }

        private void OnConfirmRestore(object? sender, RoutedEventArgs e)
        {
            // The pending item is cleared and the alert hidden before the event is raised, so the
            // sheet resets even if a handler throws.
            var item = _pendingRestore;
            _pendingRestore = null;
            RestoreAlert.IsVisible = false;
            if (item != null)
                RestoreRequested?.Invoke(item);
        }

        private void OnAskDelete(object? sender, RoutedEventArgs e)
        {
            if (sender is Control c && c.DataContext is StudySnapshotItem item)
            {
                _pendingDelete = item;
                DeleteAlert.IsVisible = true;
            }
        }

        private void OnDismissDelete(object? sender, RoutedEventArgs e)
        {
            _pendingDelete = null;
            DeleteAlert.IsVisible = false;
        }

        private void OnConfirmDelete(object? sender, RoutedEventArgs e)
        {
            var item = _pendingDelete;
            _pendingDelete = null;
            DeleteAlert.IsVisible = false;
            if (item != null)
                DeleteRequested?.Invoke(item);
        }

        private void OnClose(object? sender, RoutedEventArgs e)
        {
            // Only raises the event; hiding the sheet is left to the listener.
            Closed?.Invoke();
        }
    }
}
