/*
 * Switches the library's live display between its result table, an empty-state panel and the
 * online-position panel, and hides the position banner. ShowEmptyState and HideEmptyState form a
 * pair that trade EmptyState and Table visibility, so results reappear only after HideEmptyState
 * is called. ShowEmptyState picks an icon, a localized title and body, and at most one action
 * group for each LibraryEmptyStateKind. For the online case it reads the partial class's _loading
 * and _offline flags. The online-position panel is independent of the table: showing it only sets
 * its title and game list.
 */
using Avalonia.Media.Imaging;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.ViewModels;

namespace Dallenex.Windows.Views.Library;

public partial class LibraryView
{
    public void HidePositionStudies() => PositionBanner.IsVisible = false;

    public void ShowOnlinePosition(string titre, System.Collections.Generic.IReadOnlyList<PartieEnLigneAffichee> parties)
    {
        OnlinePositionPanel.IsVisible = true;
        OnlinePositionTitle.Text = titre;
        OnlinePositionGames.ItemsSource = parties;
    }

    public void HideOnlinePosition()
    {
        OnlinePositionPanel.IsVisible = false;
        // Clears the list so the hidden panel holds no games; ShowOnlinePosition sets a fresh
        // source each time it is shown.
        OnlinePositionGames.ItemsSource = null;
    }

    // ----- états vides -------------------------------------------------

    public void ShowEmptyState(
        LibraryEmptyStateKind kind,
        bool hasToolbarFilters = false,
        bool hasInsightsFilter = false,
        bool canLoadMore = false)
    {
        EmptyState.IsVisible = true;
        // The table and the empty state are exclusive; HideEmptyState flips both back.
        Table.IsVisible = false;

        // Actions d'état vide : une seule visible à la fois.
        EmptyActionsSources.IsVisible = false;
        EmptyActionsFilters.IsVisible = false;
        EmptyActionsPlace.IsVisible = false;
        EmptyActionsSavedView.IsVisible = false;
        EmptyActionsOnline.IsVisible = false;

        // Each case sets glyph, title and body. The two position cases leave every action group
        // hidden. Any kind not listed here falls to the default empty-library message with the
        // sources actions.
        switch (kind)
        {
            case LibraryEmptyStateKind.NoAccounts:
                EmptyGlyph.Icon = "IconPersonCropCircleBadgePlus";
                EmptyTitle.Text = Loc.T("Bibliotheque.AucunCompteEnLigneActif");
                EmptyBody.Text = Loc.T("Bibliotheque.CocheCompteMenuComptes");
                EmptyActionsSources.IsVisible = true;
                break;
            case LibraryEmptyStateKind.PositionIntrouvable:
                EmptyGlyph.Icon = "IconMagnifyingglass";
                EmptyTitle.Text = Loc.T("Position.AucunePartie");
                EmptyBody.Text = Loc.T("Position.AucunePartieAide");
                break;
            case LibraryEmptyStateKind.PositionIndexEnConstruction:
                EmptyGlyph.Icon = "IconHourglassBottomhalfFilled";
                EmptyTitle.Text = Loc.T("Position.IndexEnConstruction");
                EmptyBody.Text = Loc.T("Position.IndexEnConstructionAide");
                break;
            case LibraryEmptyStateKind.FilteredOut:
                EmptyGlyph.Icon = "IconLine3HorizontalDecreaseCircle";
                EmptyTitle.Text = Loc.T("Bibliotheque.AucunePartieCorrespond");
                EmptyBody.Text = Loc.T("Bibliotheque.TesFiltresActuelsLaissent");
                EmptyActionsFilters.IsVisible = true;
                // Each button appears only when its kind of filter is active. With
                // hasToolbarFilters false and hasInsightsFilter true, only the clear-insights
                // button of these two shows, and the next line gives it the accentProminent class
                // as the lone prominent action.
                EmptyResetFiltersButton.IsVisible = hasToolbarFilters;
                EmptyClearInsightsButton.IsVisible = hasInsightsFilter;
                EmptyClearInsightsButton.Classes.Set("accentProminent", !hasToolbarFilters);
                break;
            case LibraryEmptyStateKind.EmptyFolder:
                EmptyGlyph.Icon = "IconFolder";
                EmptyTitle.Text = Loc.T("Bibliotheque.DossierVide");
                EmptyBody.Text = Loc.T("Bibliotheque.GlisseVersDossier");
                EmptyActionsPlace.IsVisible = true;
                break;
            case LibraryEmptyStateKind.EmptyTag:
                EmptyGlyph.Icon = "IconTag";
                EmptyTitle.Text = Loc.T("Bibliotheque.TagSurAucunePartie");
                EmptyBody.Text = Loc.T("Bibliotheque.GlisseSurTag");
                EmptyActionsPlace.IsVisible = true;
                break;
            case LibraryEmptyStateKind.NothingUnfiled:
                EmptyGlyph.Icon = "IconCheckmarkCircleFill";
                EmptyTitle.Text = Loc.T("Bibliotheque.ToutEstRange");
                EmptyBody.Text = Loc.T("Bibliotheque.ToutesLocalesDansDossier");
                EmptyActionsPlace.IsVisible = true;
                break;
            case LibraryEmptyStateKind.EmptySavedView:
                EmptyGlyph.Icon = "IconGearshape2Fill";
                EmptyTitle.Text = Loc.T("Bibliotheque.AucunePartieVue");
                EmptyBody.Text = Loc.T("Bibliotheque.CriteresVueElargir");
                EmptyActionsSavedView.IsVisible = true;
                break;
            case LibraryEmptyStateKind.OnlineNothingLoaded:
                EmptyGlyph.Icon = "IconArrowDownCircle";
                EmptyTitle.Text = Loc.T("Bibliotheque.AucunePartieChargee");
                EmptyBody.Text = Loc.T("Bibliotheque.ComptesRienRenvoye");
                EmptyActionsOnline.IsVisible = true;
                // Follows the same rule as RefreshRefreshButton: no refresh while a load runs or
                // while offline. canLoadMore only decides whether the load-more button is shown;
                // its enabled state still follows the two flags.
                EmptyRefreshButton.IsEnabled = !_loading && !_offline;
                EmptyLoadMoreButton.IsVisible = canLoadMore;
                EmptyLoadMoreButton.IsEnabled = !_loading && !_offline;
                break;
            default:
                EmptyGlyph.Icon = "IconTray";
                EmptyTitle.Text = Loc.T("Bibliotheque.BibliothequeVide");
                EmptyBody.Text = Loc.T("Bibliotheque.ImportePgnConnecteCompte");
                EmptyActionsSources.IsVisible = true;
                break;
        }
    }

    public void HideEmptyState()
    {
        EmptyState.IsVisible = false;
        Table.IsVisible = true;
    }
}
