using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Packs;

/// <summary>
/// ViewModel of the "read the flag, make the decision" page. It never moves a
/// file, writes no status and calls nothing itself: it exposes the plan and the user's answers, and
/// raises <see cref="InstallRequested"/> / <see cref="CancelRequested"/> for the window to act on. Keeping
/// the page off the task layer keeps it renderable against a stubbed plan.
/// </summary>
public sealed partial class PackInstallViewModel : ObservableObject
{
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasCover))] private string _coverEmoji = string.Empty;
    [ObservableProperty] private string _packName = string.Empty;
    [ObservableProperty] private string _versionText = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasAuthor))] private string _authorText = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasAuthorUrl))] private string _authorUrl = string.Empty;
    [ObservableProperty] private string _createdAtText = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasDescription))] private string _description = string.Empty;

    /// <summary>Note on the version of this pack already on this machine — empty when there is none.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasInstalledNote))] private string _installedNote = string.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasGroups))] private IReadOnlyList<PackKindGroup> _groups = [];
    public ObservableCollection<PackEntryRow> Entries { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetailToggleLabel))]
    [NotifyPropertyChangedFor(nameof(DetailChevronIcon))]
    private bool _isDetailExpanded;

    public bool HasCover => CoverEmoji.Length > 0;
    public bool HasAuthor => AuthorText.Length > 0;
    public bool HasAuthorUrl => AuthorUrl.Length > 0;
    public bool HasDescription => Description.Length > 0;
    public bool HasInstalledNote => InstalledNote.Length > 0;
    public bool HasGroups => Groups.Count > 0;

    public string DetailToggleLabel => IsDetailExpanded
        ? Loc.T("Paquets.MasquerDetail")
        : Loc.T("Paquets.VoirDetail", Entries.Count, PackWording.GenericNoun(Entries.Count == 1));

    public string DetailChevronIcon => IsDetailExpanded ? "IconChevronDown" : "IconChevronRight";

    [RelayCommand]
    private void ToggleDetail() => IsDetailExpanded = !IsDetailExpanded;

    // ----- conflict policy (the three-way answer) -----

    [ObservableProperty] private bool _hasConflicts;
    [ObservableProperty] private string _conflictHeadline = string.Empty;
    [ObservableProperty] private bool _conflictKeepMine = true;
    [ObservableProperty] private bool _conflictTakeTheirs;
    [ObservableProperty] private bool _conflictKeepBoth;

    /// <summary>The policy the three choices map onto — the engine's own words.</summary>
    public string ConflictPolicy => ConflictTakeTheirs ? "takeTheirs" : ConflictKeepBoth ? "keepBoth" : "keepMine";

    // ----- unreadable section -----

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasUnreadable))] private string _unreadableText = string.Empty;
    public bool HasUnreadable => UnreadableText.Length > 0;

    // ----- what the install button does and does not do -----

    [ObservableProperty] private bool _canInstall;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasBlockReason))] private string _blockReason = string.Empty;
    public bool HasBlockReason => BlockReason.Length > 0;

    /// <summary>Raised with the user's answers. The window installs the retained plan.</summary>
    public event Action<PackInstallChoice>? InstallRequested;

    /// <summary>Raised when the user backs out.</summary>
    public event Action? CancelRequested;

    [RelayCommand]
    private void Install()
    {
        // The command can still run when CanInstall is false, since nothing ties its CanExecute to
        // that flag, so this check is what keeps an empty choice from being raised.
        if (!CanInstall) return;
        var selectedIds = new List<string>();
        // A row is only sent if it is both selectable and ticked, so the ids always form a subset
        // of the selectable rows, in plan order.
        foreach (var row in Entries)
            if (row.IsSelectable && row.IsSelected) selectedIds.Add(row.ItemId);
        InstallRequested?.Invoke(new PackInstallChoice(selectedIds, ConflictPolicy));
    }

    [RelayCommand]
    private void Cancel() => CancelRequested?.Invoke();

    /// <summary>Fills the page from the plan the task retained.</summary>
    public void Load(PackPlan plan)
    {
        CoverEmoji = plan.CoverEmoji ?? string.Empty;
        PackName = plan.Name;
        // The version is formatted with the invariant culture, so its digits look the same in
        // every locale. The date on the line below follows the user's culture.
        VersionText = Loc.T("Paquets.VersionN", plan.Version.ToString(System.Globalization.CultureInfo.InvariantCulture));
        AuthorText = string.IsNullOrWhiteSpace(plan.Author) ? string.Empty : Loc.T("Paquets.ParAuteur", plan.Author!);
        AuthorUrl = plan.AuthorUrl ?? string.Empty;
        CreatedAtText = plan.CreatedAt.ToLocalTime().ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
        Description = plan.Description ?? string.Empty;
        InstalledNote = NoteSurLaVersionInstallee(plan);

        Groups = ConstruireGroupes(plan);
        RemplirLesRangees(plan);

        // Only locally modified items count as conflicts. When there are none, the headline still
        // gets the plural text, but HasConflicts is false.
        var conflicts = plan.Counts.LocallyModified;
        HasConflicts = conflicts > 0;
        ConflictHeadline = conflicts == 1
            ? Loc.T("Paquets.ConflitUnElement")
            : Loc.T("Paquets.ConflitNElements", conflicts.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Every load puts the answer back to keep mine, so a choice made for an earlier plan never
        // carries over. The three flags are not exclusive in this class; ConflictPolicy takes
        // TakeTheirs first, then KeepBoth, then keepMine.
        ConflictKeepMine = true;
        ConflictTakeTheirs = false;
        ConflictKeepBoth = false;

        var unreadable = plan.Unreadable.Count;
        UnreadableText = unreadable switch
        {
            0 => string.Empty,
            1 => Loc.T("Paquets.IllisibleUn"),
            _ => Loc.T("Paquets.IllisibleN", unreadable.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        };

        // Rows and their IsSelected values are already set at this point, so CanInstall and
        // BlockReason come from the freshly loaded plan and not from the previous one.
        RecalculerLaSelection();
    }

    // ----- plan → page bits -----

    private static string NoteSurLaVersionInstallee(PackPlan plan) =>
        plan.InstalledPackVersion is not { } installed ? string.Empty
        : installed < plan.Version
            ? Loc.T("Paquets.VousAvezVersionCelleCi", installed.ToString(System.Globalization.CultureInfo.InvariantCulture),
                plan.Version.ToString(System.Globalization.CultureInfo.InvariantCulture))
            : installed == plan.Version
                ? Loc.T("Paquets.VousAvezDejaVersion", plan.Version.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : Loc.T("Paquets.VousAvezVersionPlusAncienne", installed.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    plan.Version.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>"3 new, 1 update" per kind, in the engine's kind order then any other kind.</summary>
    private static IReadOnlyList<PackKindGroup> ConstruireGroupes(PackPlan plan)
    {
        var groups = new List<PackKindGroup>();
        var done = new HashSet<string>(StringComparer.Ordinal);
        // Kinds from KindOrder come first, in that order. The second pass adds whatever is left in
        // plan order, and done stops any kind from appearing twice.
        foreach (var kind in PackWording.KindOrder)
        {
            if (!plan.CountsByKind.TryGetValue(kind, out var counts)) continue;
            done.Add(kind);
            groups.Add(Groupe(kind, counts));
        }
        // HashSet.Add returns false for a kind already added above, so each kind gives exactly one
        // group.
        foreach (var (kind, counts) in plan.CountsByKind)
            if (done.Add(kind)) groups.Add(Groupe(kind, counts));
        return groups;
    }

    private static PackKindGroup Groupe(string kind, PackVerdictCounts counts)
    {
        // The capacity of 4 matches the four verdicts that can be added below.
        var lines = new List<PackCountLine>(4);
        void Ajouter(string verdict, int n)
        {
            // Verdicts with a zero or negative count add no line. A kind whose counts are all zero
            // still gets a group, with a title but no lines.
            if (n <= 0) return;
            lines.Add(new PackCountLine { Text = PackWording.CountPhrase(kind, verdict, n), Tint = PackWording.VerdictTint(verdict) });
        }
        Ajouter("new", counts.New);
        Ajouter("update", counts.Update);
        Ajouter("locallyModified", counts.LocallyModified);
        Ajouter("identical", counts.Identical);
        return new PackKindGroup { Title = PackWording.KindTitle(kind), Lines = lines };
    }

    private void RemplirLesRangees(PackPlan plan)
    {
        // Handlers from the previous load come off before Clear, so a reloaded page does not keep
        // old rows alive or recount the selection when a stale row changes.
        foreach (var row in Entries) row.PropertyChanged -= SurChangementDeRangee;
        Entries.Clear();
        for (var i = 0; i < plan.Entries.Count; i++)
        {
            var entry = plan.Entries[i];
            var row = new PackEntryRow
            {
                ItemId = entry.ItemId,
                Kind = entry.Kind,
                DisplayTitle = entry.DisplayTitle,
                Verdict = entry.Verdict,
                LocalPath = entry.LocalPath,
                ShowSeparator = i > 0,
            };
            // Rows start ticked only when they can be installed, so a row that cannot be selected
            // never counts as checked and Install never sends its id.
            row.IsSelected = row.IsSelectable;
            row.PropertyChanged += SurChangementDeRangee;
            Entries.Add(row);
        }
        // DetailToggleLabel reads Entries.Count, but nothing about Entries raises a change for it,
        // so the label is refreshed here once the rows are rebuilt.
        OnPropertyChanged(nameof(DetailToggleLabel));
    }

    private void SurChangementDeRangee(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of ticking can alter the selection counts; other row property changes are
        // ignored.
        if (e.PropertyName == nameof(PackEntryRow.IsSelected)) RecalculerLaSelection();
    }

    /// <summary>
    /// Install is offered only with at least one selectable element checked. When nothing is
    /// checked the line explains why — "you already have everything in this pack" when there was nothing
    /// to install to begin with, which is a different, reassuring message from an empty selection.
    /// </summary>
    private void RecalculerLaSelection()
    {
        var selectables = 0;
        var selected = 0;
        foreach (var row in Entries)
        {
            if (!row.IsSelectable) continue;
            selectables++;
            if (row.IsSelected) selected++;
        }
        CanInstall = selected > 0;
        // An empty reason hides the line. When nothing is selectable, the page says everything is
        // already installed, which is a different message from the user having unticked every row.
        BlockReason = selected > 0 ? string.Empty
            : selectables == 0 ? Loc.T("Paquets.ToutDejaChezVous")
            : Loc.T("Paquets.AucunElementRetenu");
    }
}
