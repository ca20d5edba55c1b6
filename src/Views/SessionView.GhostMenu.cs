/*
 * Builds the "Follow…" drop-down for the session view and a small divider control. Each time the
 * menu opens it reloads the library folders, then assembles a MenuFlyout whose handlers change
 * shared ghost fields (_ghostPrimary, _ghostCollectionPlayer, _ghostExtras and the line, step and
 * zone indices) and refresh state through EnterGhost, EngageGhost, SetCollectionPlayerFor,
 * RememberGhostSources, InvalidateRepertoire or UpdateGhostUi. The menu checks which entries are
 * current by reading those fields when it is built, so an open flyout does not update itself.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Dallenex.Windows.Chess;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Views;

public partial class SessionView : UserControl
{
    /// <summary>
    /// Kinds of reference the ghost can follow, with explicit numeric values. The menu compares
    /// _ghostPrimary.Kind against Engine and Collection.
    /// </summary>
    internal enum GhostKind
    {
        Tree = -1,
        Engine = 0,
        Book = 1,
        Study = 2,
        Folder = 3,
        Collection = 4,
    }

    /// <summary>Menu "Suivre…" : choix de la référence suivie (moteur, livre théorique, revue
    /// des coups fautifs, études, collections), du joueur suivi dans une collection et des
    /// sources cumulées.</summary>
    /// <param name="anchor">Ancre du menu déroulant (bouton contextuel de la barre).</param>
    private async void OnGeneralMenuClick(Control anchor)
    {
        // Runs before LibraryService.Studies is read further down, where its Entries count decides
        // whether the studies and cumul submenus appear.
        EnsureStudiesLoaded();
        // Collections disponibles : lecture fraîche à l'ouverture du menu —
        // un chargement impossible n'empêche pas les entrées statiques.
        try
        {
            await LibraryService.EnsureLoadedAsync();
            // Kept in a field because both the Collections submenu and the cumul list below read
            // it. On failure the empty array hides both.
            _ghostCollections = await LibraryService.Store.GetFoldersAsync();
        }
        catch { _ghostCollections = Array.Empty<GameFolderRecord>(); }

        var flyout = new MenuFlyout();

        // Référence principale : une autre source que le moteur peut être abandonnée.
        if (_ghostPrimary.Kind != GhostKind.Engine)
        {
            // The localised text is a format string, and its placeholder takes the label of the
            // current reference.
            var stop = new MenuItem { Header = $"✕  {string.Format(Loc.T("Session.NePlusSuivre"), _ghostPrimary.Label)}" };
            stop.Click += (_, _) => EnterGhost(GhostSourceSel.Engine);
            flyout.Items.Add(stop);
            flyout.Items.Add(new Separator());
        }
        flyout.Items.Add(GhostPrimaryItem("Moteur", "⚙", GhostSourceSel.Engine));
        flyout.Items.Add(GhostPrimaryItem(Loc.T("Session.LivreTheorique"), "▤", GhostSourceSel.Book));
        // A check mark shows when the review is selected. When ReviewAvailable is false, the entry
        // stays visible but disabled.
        var review = new MenuItem
        {
            Header = $"{(ReviewSelected ? "✓  " : "◎  ")}{Loc.T("Session.RevueCoupFautif")}",
            IsEnabled = ReviewAvailable,
        };
        // Enters review from its start. The line and step indices go back to zero and the zone
        // becomes "review" before UpdateGhostUi runs, so the refresh sees the reset position.
        review.Click += (_, _) =>
        {
            EngageGhost();
            _ghostLineIndex = 0;
            _ghostStepIndex = 0;
            _ghostZone = "review";
            UpdateGhostUi();
        };
        flyout.Items.Add(review);

        // Études et collections de la bibliothèque : référence directe, par joueur
        // ou cumulée.
        var studies = LibraryService.Studies;
        var folders = _ghostCollections;
        // The whole library block, including the cumul submenu, is skipped only when there are
        // neither study entries nor folders.
        if (studies.Entries.Count > 0 || folders.Count > 0)
        {
            if (studies.Entries.Count > 0)
            {
                flyout.Items.Add(new Separator());
                var study = new MenuItem { Header = Loc.T("Session.Etudes") };
                foreach (var item in GhostStudyTreeItems(parentId: null, asCumul: false))
                    study.Items.Add(item);
                flyout.Items.Add(study);
            }

            if (folders.Count > 0)
            {
                flyout.Items.Add(new Separator());
                var collections = new MenuItem { Header = "Collections" };
                foreach (var folder in folders)
                    collections.Items.Add(GhostPrimaryItem(folder.Name, "▦", CollectionSel(folder)));
                flyout.Items.Add(collections);
            }

            // Optionnel : n'apparaît que si la référence est une collection et que ses
            // parties ont des joueurs — les huit joueurs les plus présents sont proposés.
            if (_ghostPrimary.Kind == GhostKind.Collection
                && Guid.TryParse(_ghostPrimary.Key, out Guid folderId))
            {
                // The key must parse as a Guid, or no player list appears. The dictionary ignores
                // case, so "Dupont" and "dupont" count as one player, under the spelling seen
                // first.
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var game in await LibraryService.Store.GetGamesInFolderAsync(folderId))
                    {
                        foreach (string raw in new[] { game.White, game.Black })
                        {
                            // Empty names and the "?" placeholder are not counted as players.
                            if (string.IsNullOrEmpty(raw) || raw == "?") continue;
                            // Each game adds one count for White and one for Black. A player who
                            // appears in three games gets 3.
                            counts[raw] = counts.TryGetValue(raw, out int c) ? c + 1 : 1;
                        }
                    }
                }
                catch { /* joueurs optionnels : menu statique */ }

                // If no names were counted, or the read failed, there is no player submenu.
                if (counts.Count > 0)
                {
                    flyout.Items.Add(new Separator());
                    var perPlayer = new MenuItem { Header = Loc.T("Session.SuivreJoueur") };
                    // Pas de filtre : tous les coups de la collection.
                    var all = new MenuItem { Header = $"{(_ghostCollectionPlayer is null ? "✓  " : "     ")}{Loc.T("Session.TousLesCoups")}" };
                    all.Click += (_, _) =>
                    {
                        // The choice is stored in the field and also saved under this collection's
                        // key, then the repertoire is invalidated.
                        _ghostCollectionPlayer = null;
                        SetCollectionPlayerFor(_ghostPrimary.Key, null);
                        InvalidateRepertoire();
                    };
                    perPlayer.Items.Add(all);
                    perPlayer.Items.Add(new Separator());
                    // Sorts by descending count, with ties in string order, then keeps the first
                    // eight. For counts C=9, A=5 and B=5, the order is C, A, B.
                    foreach (string player in counts
                        .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key)
                        .Take(8).Select(kv => kv.Key))
                    {
                        string captured = player;
                        // Compared ignoring case, to match the way the dictionary grouped the
                        // names.
                        bool active = string.Equals(_ghostCollectionPlayer, captured, StringComparison.OrdinalIgnoreCase);
                        var item = new MenuItem { Header = $"{(active ? "✓  " : "     ")}{captured}" };
                        item.Click += (_, _) =>
                        {
                            _ghostCollectionPlayer = captured;
                            SetCollectionPlayerFor(_ghostPrimary.Key, captured);
                            InvalidateRepertoire();
                        };
                        perPlayer.Items.Add(item);
                    }
                    flyout.Items.Add(perPlayer);
                }
            }

            // Always added inside the library block. If there are no study entries, it lists only
            // collections, each prefixed "Collection · ".
            flyout.Items.Add(new Separator());
            var cumul = new MenuItem { Header = Loc.T("Session.CumulerFusionnerLignes") };
            foreach (var item in GhostStudyTreeItems(parentId: null, asCumul: true))
                cumul.Items.Add(item);
            foreach (var folder in folders)
                cumul.Items.Add(GhostCumulItem($"Collection · {folder.Name}", CollectionSel(folder)));
            flyout.Items.Add(cumul);
        }

        // Shown only while there are extra cumulated sources. Clicking clears them, saves the now
        // empty set, then invalidates the repertoire.
        if (_ghostExtras.Count > 0)
        {
            flyout.Items.Add(new Separator());
            var all = new MenuItem { Header = Loc.T("Session.CumulerSources") };
            all.Click += (_, _) =>
            {
                _ghostExtras.Clear();
                RememberGhostSources();
                InvalidateRepertoire();
            };
            flyout.Items.Add(all);
        }

        // Shown only after every await above has finished, so the menu reflects the folders and
        // player counts read for this opening.
        flyout.ShowAt(anchor);
    }

    /// <summary>Filet vertical centré d'un pixel sur fond transparent (couleur "BorderMuted").</summary>
    private static Control BuildVerticalDivider()
    {
        // Only the width is set, so the height comes from the layout.
        var rule = new Rectangle
        {
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // A resource binding rather than a fixed brush, so the colour follows resource changes
        // such as a theme switch.
        rule.Bind(Shape.FillProperty, rule.GetResourceObservable("BorderMuted"));

        // A fully transparent brush, unlike no background, lets the whole border area take part in
        // pointer hit testing.
        return new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Child = rule,
        };
    }
}
