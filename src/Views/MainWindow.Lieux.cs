using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Insights;
using Dallenex.Windows.Views.Library;
using Dallenex.Windows.Views.PositionBuilder;

namespace Dallenex.Windows.Views;

/// <summary>The application's main window: library places, position search and online games.</summary>
public partial class MainWindow : Window
{
    /// <summary>Ouvre la bibliothèque filtrée sur les critères demandés depuis les Aperçus
    /// (codes ECO, joueur et couleur).</summary>
    void OpenGamesFromInsights(OpenGamesRequest request)
    {
        // The criteria are stored before the library is shown so that showing it applies them.
        _insightsCriteria = new SmartFolderCriteriaRecord
        {
            EcoCodes = request.EcoCodes.ToList(),
            PlayerName = request.PlayerName,
            PlayerColor = request.PlayerColor
        };
        ShowLibrary();
    }

    // ─── Lieux ─────────────────────────────────────────────────────────────────

    /// <summary>Change de lieu et recharge la bibliothèque ; la sélection est effacée au prochain affichage.</summary>
    async Task GoToPlace(BrowserPlace place)
    {
        // Selecting the place already shown does nothing: no reload, and the selection is kept.
        if (place == _place)
        {
            return;
        }

        _place = place;
        // The flag must be set before the reload so the paint that follows it clears the
        // selection. Setting it afterwards would keep rows selected from the previous place.
        _clearSelectionOnNextPaint = true;
        await SwitchLibraryMode(_libraryMode);
    }

    /// <summary>Hors recherche de position, libère l'index et masque les lignes d'études et de
    /// parties en ligne ; sinon relance la recherche locale, les études et la recherche en ligne.</summary>
    async Task RafraichirRechercheDePositionAsync()
    {
        // The FEN counts only while the place is a position search. Any other place, or an empty
        // FEN, takes the teardown path below.
        var fen = _place.IsPositionSearch ? _place.Fen : null;
        if (string.IsNullOrEmpty(fen))
        {
            // Dropping both maps means rows no longer carry position plies or membership once the
            // search is left.
            _positionPlies = null;
            _positionGameIds = null;
            _library?.HidePositionStudies();
            _library?.HideOnlinePosition();
            // Cancelling here stops a pending online search from writing its result after the user
            // has moved to another place.
            _positionEnLigne?.Cancel();
            return;
        }

        var trouvees = await LibraryService.Store.PositionHitsAsync(fen);

        // Only hits on the played line get a ply count. ToDictionary throws if two of
        // these hits share a GameId.
        _positionPlies = trouvees
            .Where(h => h.PlyDeLaPosition is not null)
            .ToDictionary(h => h.GameId, h => h.PlyDeLaPosition!.Value);
        // The membership set takes every hit's GameId, study hits included. Its size is the count
        // shown on the position place and in the studies header.
        _positionGameIds = trouvees.Select(h => h.GameId).ToHashSet();

        await RafraichirEtudesDeLaPositionAsync(fen);
        LancerRechercheEnLigne(fen);
    }

    // ─── Études liées à la position cherchée ───────────────────────────────────

    /// <summary>Les études qui passent par la position cherchée ; chacune ouvre l'étude.</summary>
    async Task RafraichirEtudesDeLaPositionAsync(string fen)
    {
        if (_library is null)
        {
            return;
        }

        var etudes = LibraryService.Studies.Entries;
        var hits = await LibraryService.StudyPositions.TrouverAsync(fen, etudes);
        var trouves = hits
            .Select(h =>
            {
                // The entry can be missing if the study list changed since the search. The command
                // then does nothing when invoked.
                var entree = etudes.FirstOrDefault(e => e.Id == h.StudyId);
                // The tooltip lists the moves played from the position when there are any. For
                // example, moves e4 and Nf3 fill the format with "e4, Nf3". With no moves it falls
                // back to the study title.
                var infobulle = h.Coups.Count is > 0
                    ? string.Format(Loc.T("Position.EtudeJoue"), string.Join(", ", h.Coups))
                    : h.Titre;
                return new EtudeTrouvee
                {
                    Titre = h.Titre,
                    Infobulle = infobulle,
                    Ouvrir = new RelayCommand(() =>
                    {
                        if (entree is null)
                        {
                            return;
                        }
                        // A study file that fails to read shows a toast with the exception message
                        // instead of throwing out of the command.
                        try
                        {
                            OpenGame(PgnText.Read(entree.FilePath), entree.Title, entree.FilePath);
                        }
                        catch (Exception ex)
                        {
                            ToastCenter.Error(Loc.T("Fenetre.EtudeIllisible") + ex.Message);
                        }
                    })
                };
            })
            .ToList();
        var partiesUniques = _positionGameIds?.Count ?? 0;
        // Only exactly one game takes the singular text. Zero and every other count use the plural
        // format, e.g. 0 gives the plural with 0.
        var titre = partiesUniques == 1
            ? Loc.T("Position.UnePartie")
            : string.Format(Loc.T("Position.NParties"), partiesUniques);
        _library.ShowPositionStudies(Loc.T("Position.Etudes"), trouves, fen, titre);
    }

    // ─── Recherche en ligne ────────────────────────────────────────────────────

    /// <summary>Interroge le noyau pour les parties en ligne de la position cherchée, en arrière-plan ;
    /// le résultat revient au thread d'UI, écarté si la recherche a été remplacée entre-temps.</summary>
    void LancerRechercheEnLigne(string fen)
    {
        // Each new search cancels the previous one and becomes the current source. The lambda
        // captures its own source, so a late result can tell it was replaced.
        _positionEnLigne?.Cancel();
        var source = new CancellationTokenSource();
        _positionEnLigne = source;
        // The token is read here on the UI thread, before the work moves to the thread pool.
        var jeton = AppSettings.Current.LichessToken;
        // The online row shows its searching title with an empty list until the result arrives.
        _library?.ShowOnlinePosition(Loc.T("Position.EnLigneRecherche"), []);
        _ = Task.Run(async () =>
        {
            CoreClient.PartiesEnLigneReponse reponse;
            try
            {
                // The result does not need the UI context here; the UI work is marshalled
                // explicitly below.
                reponse = await new CoreClient().PartiesDeLaPositionAsync(fen, jeton, source.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // La recherche a été remplacée.
                return;
            }
            catch
            {
                // Any failure other than cancellation becomes the failure response, so the row
                // leaves its searching state.
                reponse = CoreClient.PartiesEnLigneReponse.Echec;
            }
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The result is dropped if this search was replaced or the window has left the
                // position search while the request ran.
                if (!source.IsCancellationRequested && _place.IsPositionSearch)
                {
                    AfficherPartiesEnLigne(reponse);
                }
            });
        });
    }

    /// <summary>Les parties en ligne à l'affichage, ou la cause de l'échec.</summary>
    void AfficherPartiesEnLigne(CoreClient.PartiesEnLigneReponse reponse)
    {
        if (_library is null)
        {
            return;
        }

        // Only Success shows a count. Any state not listed here falls back to the generic failure
        // text.
        var titre = reponse.Etat switch
        {
            CoreClient.PartiesEnLigneEtat.Success => string.Format(Loc.T("Position.EnLigneN"), reponse.Parties.Count),
            CoreClient.PartiesEnLigneEtat.Empty => Loc.T("Position.EnLigneAucune"),
            CoreClient.PartiesEnLigneEtat.NeedsToken => Loc.T("Position.EnLigneJeton"),
            _ => Loc.T("Position.EnLigneEchec")
        };
        var affichees = reponse.Parties
            .Select(p =>
            {
                // Empty parts are skipped so no stray separator appears. Year "2021" with no time
                // control gives "2021"; with both it gives "2021 · blitz".
                var detail = string.Join(" · ", new[] { p.Annee, p.Cadence }.Where(x => !string.IsNullOrEmpty(x)));
                return new PartieEnLigneAffichee
                {
                    Base = p.Base,
                    Joueurs = p.Joueurs,
                    Resultat = p.Resultat,
                    Detail = detail,
                    Infobulle = p.Ouvrable
                        ? Loc.T("Position.OuvrirEnLecture")
                        : Loc.T("Position.PasOuvrable"),
                    Ouvrable = p.Ouvrable,
                    Ouvrir = new RelayCommand(() => _ = OuvrirPartieEnLigneAsync(p))
                };
            })
            .ToList();
        _library.ShowOnlinePosition(titre, affichees);
    }

    /// <summary>Récupère le PGN de la partie en ligne par le noyau, puis l'ouvre comme toute autre partie.</summary>
    async Task OuvrirPartieEnLigneAsync(CoreClient.PartieEnLigne partie)
    {
        // Games that cannot be opened, or that have no id, are ignored silently.
        if (!partie.Ouvrable || string.IsNullOrEmpty(partie.GameId))
        {
            return;
        }
        try
        {
            var pgn = await new CoreClient()
                .PgnDePartieEnLigneAsync(partie.Base, partie.GameId!, AppSettings.Current.LichessToken);
            // An empty PGN is reported as unreadable rather than opened as an empty game.
            if (string.IsNullOrEmpty(pgn))
            {
                ToastCenter.Error(Loc.T("Position.LectureImpossible"));
                return;
            }
            OpenGame(pgn, partie.Joueurs);
        }
        catch (Exception ex)
        {
            ToastCenter.Error(Loc.T("Position.LectureImpossible") + " " + ex.Message);
        }
    }

    /// <summary>Modifie la position cherchée dans le constructeur de position ; la position confirmée
    /// devient le nouveau lieu.</summary>
    void ModifierLaPositionCherchee()
    {
        var builder = new PositionBuilderSheet();
        var initiale = _place.Fen;
        // With no current FEN the builder keeps its own starting setup.
        if (!string.IsNullOrEmpty(initiale))
        {
            builder.SetInitialFen(initiale + " 0 1");   // the place keeps four FEN fields (FenIndex.Normalize), the builder reads six
        }

        var fenetre = new Window
        {
            Title = Loc.T("Position.Modifier"),
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new ScrollViewer { Content = builder }
        };
        builder.Confirmed += (_, args) =>
        {
            fenetre.Close();
            // The dialog closes first, then the confirmed FEN becomes the new place and triggers a
            // fresh search.
            _ = GoToPlace(BrowserPlace.Position(args.Fen));
        };
        builder.Cancelled += (_, _) => fenetre.Close();
        _ = fenetre.ShowDialog(this);
    }

    /// <summary>Efface la recherche de position armée et revient à toutes les parties.</summary>
    void EffacerLaRechercheDePosition()
    {
        // The armed search is cleared before the menus refresh so they no longer offer a return to
        // it.
        _rechercheArmee = null;
        RefreshMenuChrome();
        _ = GoToPlace(BrowserPlace.All);
    }

    /// <summary>Launches the position search from outside the library: opens the library and
    /// runs the search for the given position.</summary>
    public void RechercherCettePosition(string fen)
    {
        if (string.IsNullOrWhiteSpace(fen))
        {
            return;
        }

        // The hub and library are shown before the place changes so the search results have a view
        // to fill.
        ShowHub();
        ShowLibrary();
        // Arming comes before navigation so the menus already offer the return while the search
        // loads.
        ArmerLaRecherche(fen);
        _ = GoToPlace(BrowserPlace.Position(fen));
    }

    /// <summary>Vrai lorsqu'une recherche de position est armée.</summary>
    public bool RechercheDePositionArmee => !string.IsNullOrEmpty(_rechercheArmee);

    /// <summary>Arme la recherche de position et met à jour les menus de la fenêtre principale et
    /// des fenêtres de partie ouvertes.</summary>
    void ArmerLaRecherche(string fen)
    {
        _rechercheArmee = fen;
        RefreshMenuChrome();
        // A snapshot is iterated in case a window opens or closes while menus refresh.
        foreach (var window in OpenGames.ToList())
        {
            window.RefreshPositionSearchMenu();
        }
    }

    /// <summary>Revient à la recherche de position mémorisée.</summary>
    public void RevenirALaRechercheDePosition()
    {
        var fen = _rechercheArmee;
        // With nothing armed there is nowhere to return to.
        if (string.IsNullOrEmpty(fen))
        {
            return;
        }
        ShowHub();
        ShowLibrary();
        _ = GoToPlace(BrowserPlace.Position(fen));
    }

    /// <summary>L'union des parties locales et des parties en ligne en cache pour les comptes actifs,
    /// selon le lieu, avec le corpus complet (local et en ligne) à côté.</summary>
    MainWindow.LibraryComposition ComposeForPlace(IReadOnlyList<LibraryGameRecord> locals)
    {
        var enLigneEnabled = ActiveOnlineAccounts();
        var comptes = enLigneEnabled.Select(a => AccountKey(a.Platform, a.Username)).ToList();

        var compteRendu = UnifiedComposition.Compose(
            _place.IncludesLocal, locals, _place.IncludesOnline, comptes, _onlineByAccount);
        // When the place already covers local and online games, its composition is the full corpus
        // and is reused. Otherwise a second, complete composition is built for the corpus.
        var corpus = _place.IncludesLocal && _place.IncludesOnline
            ? compteRendu
            : UnifiedComposition.Compose(true, locals, true, comptes, _onlineByAccount);
        var cached = UnifiedComposition.CachedOnlineCount(_place.IncludesOnline, comptes, _onlineByAccount);
        Trace("FUSION lieu=" + _place.Kind + " local=" + (_place.IncludesLocal ? locals.Count.ToString() : "0")
            + "/" + locals.Count + " enLigne=" + (_place.IncludesOnline ? "versee" : "ecartee")
            + " enLigneEnCache=" + cached + " comptesActifs=" + comptes.Count + "[" + string.Join(",", comptes)
            + "] -> lieu=" + compteRendu.Games.Count + " dont en ligne non importees="
            + compteRendu.EphemeralIds.Count + " ; corpus=" + corpus.Games.Count
            + " ; appels reseau cumules=" + _onlineFetchCalls);
        return new LibraryComposition(compteRendu.Games, compteRendu.EphemeralIds, corpus.Games);
    }

    /// <summary>Les lieux de la colonne de gauche. Les comptes par dossier et par tag sont pris sur
    /// l'ensemble complet ; les vues sauvegardées sont comptées sur le corpus.</summary>
    void RefreshPlaces(
        IReadOnlyList<LibraryGameRecord> all,
        IReadOnlyList<LibraryGameRecord> corpus,
        IReadOnlyList<GameFolderRecord> folders)
    {
        if (_library is null)
        {
            return;
        }

        var parDossier = new Dictionary<Guid, int>();
        var parTag = new Dictionary<Guid, int>();
        // The Unfiled badge counts every record with no folder.
        var sansDossier = 0;
        foreach (var game in all)
        {
            if (game.FolderId is { } folderId)
            {
                parDossier[folderId] = parDossier.TryGetValue(folderId, out var count) ? count + 1 : 1;
            }
            else
            {
                sansDossier++;
            }

            foreach (var tagId in game.TagIds)
            {
                parTag[tagId] = parTag.TryGetValue(tagId, out var count) ? count + 1 : 1;
            }
        }

        var mineUsernames = MyUsernames();

        // The analysed set is built once from the corpus and shared by every saved view count
        // below.
        var analyses = corpus.Where(IsRecordAnalyzed).Select(g => g.Id).ToHashSet();

        var libraryEntries = new PlaceSection();
        libraryEntries.Items.Add(new PlaceItem { Place = BrowserPlace.All, Label = Loc.T("Fenetre.ToutesParties"), Glyph = "IconTrayFull" });
        libraryEntries.Items.Add(new PlaceItem { Place = BrowserPlace.Online, Label = Loc.T("Bibliotheque.PartiesEnLigne"), Glyph = "IconGlobe", Tooltip = OnlinePlaceTooltip(ActiveOnlineAccounts().Count) });

        var library = new PlaceSection
        {
            Title = Loc.T("Bibliotheque.SectionBibliotheque"),
            CreateCommand = new RelayCommand(() => CreateFolder()),
            CreateTooltip = Loc.T("Fenetre.NouveauDossier"),
            // The header row is a drop target.
            HeaderAcceptsDrop = true
        };
        library.Items.Add(new PlaceItem { Place = BrowserPlace.Library, Label = Loc.T("Bibliotheque.MaBibliotheque"), Glyph = "IconInternaldrive" });
        library.Items.Add(new PlaceItem
        {
            Place = BrowserPlace.Unfiled,
            Label = Loc.T("Fenetre.SansDossier"),
            Glyph = "IconFolderBadgePlus",
            Count = sansDossier
        });
        foreach (var folder in folders)
        {
            var dossier = BrowserPlace.Folder(folder.Id);
            var nomDossier = folder.Name;
            var (labelEntrainer, commandeEntrainer) = DrillVisibleAction(dossier, nomDossier);
            library.Items.Add(new PlaceItem
            {
                Place = dossier,
                Label = nomDossier,
                Glyph = "IconFolder",
                Count = parDossier.TryGetValue(folder.Id, out var count) ? count : 0,
                TrainOpeningCommand = new RelayCommand(() => StartOpeningDrillAsync(dossier, nomDossier)),
                TrainShownLabel = labelEntrainer,
                TrainShownCommand = commandeEntrainer,
                RenameCommand = new RelayCommand(() => RenamePlace(dossier, nomDossier)),
                DeleteCommand = new RelayCommand(() => DeletePlace(dossier, nomDossier))
            });
        }

        var tags = LibraryService.Tags.All;
        var etiquettes = new PlaceSection
        {
            Title = Loc.T("Bibliotheque.SectionTags"),
            CreateCommand = new RelayCommand(() => CreateTag()),
            CreateTooltip = Loc.T("Fenetre.NouveauTag")
        };
        foreach (var tag in tags)
        {
            var lieu = BrowserPlace.Tag(tag.Id);
            var nomTag = tag.Name;
            etiquettes.Items.Add(new PlaceItem
            {
                Place = lieu,
                Label = nomTag,
                DotColor = Enum.TryParse<TagColorKind>(tag.Color.ToString(), ignoreCase: true, out var teinte)
                    ? teinte
                    : default(TagColorKind),
                Count = parTag.TryGetValue(tag.Id, out var count) ? count : 0,
                RenameCommand = new RelayCommand(() => RenamePlace(lieu, nomTag)),
                DeleteCommand = new RelayCommand(() => DeletePlace(lieu, nomTag))
            });
        }

        var vues = new PlaceSection { Title = Loc.T("Bibliotheque.VuesSauvegardees") };
        foreach (var smartFolder in LibraryService.Store.SmartFolders.All)
        {
            var vue = BrowserPlace.SavedView(smartFolder.Id);
            var nomVue = smartFolder.Name;
            var (labelEntrainer, commandeEntrainer) = DrillVisibleAction(vue, nomVue);
            vues.Items.Add(new PlaceItem
            {
                Place = vue,
                Label = nomVue,
                Glyph = "IconGearshape2Fill",
                Count = SmartFolderStore.Apply(corpus, smartFolder.Criteria, analyses, mineUsernames).Count,
                TrainOpeningCommand = new RelayCommand(() => StartOpeningDrillAsync(vue, nomVue)),
                TrainShownLabel = labelEntrainer,
                TrainShownCommand = commandeEntrainer,
                EditCriteriaCommand = new RelayCommand(() => EditSmartFolder(smartFolder.Id)),
                RenameCommand = new RelayCommand(() => RenamePlace(vue, nomVue)),
                DeleteCommand = new RelayCommand(() => DeletePlace(vue, nomVue))
            });
        }

        var sections = new List<PlaceSection> { libraryEntries, library, etiquettes, vues };

        // Lieu éphémère « Position recherchée », présent seulement pendant la recherche.
        if (_place.IsPositionSearch)
        {
            var search = new PlaceSection { Title = Loc.T("Position.Section") };
            search.Items.Add(new PlaceItem
            {
                Place = _place,
                Label = Loc.T("Position.CettePosition"),
                Glyph = "IconMagnifyingglass",
                Count = _positionGameIds?.Count,
                Tooltip = Loc.T("Position.Infobulle")
            });
            sections.Add(search);
        }

        _library.SetPlaces(sections, _place);

        // The folders and tags the drop commands can target.
        _library.SetFolders(folders.Select(f => new LibraryFolderRef { Id = f.Id, Name = f.Name }).ToList());
        _library.SetTags(tags.Select(t => new LibraryTag
        {
            Id = t.Id,
            Name = t.Name,
            // TagColorKind mirrors the domain colours name for name.
            Color = Enum.TryParse<TagColorKind>(t.Color.ToString(), ignoreCase: true, out var couleur)
                ? couleur
                : default
        }).ToList());

        RefreshLibraryAccounts();
    }

    /// <summary>Infobulle du lieu des parties en ligne, selon le nombre de comptes actifs.</summary>
    static string OnlinePlaceTooltip(int comptes) => comptes switch
    {
        0 => Loc.T("Bibliotheque.LieuEnLigneAucunCompte"),
        1 => Loc.T("Bibliotheque.LieuEnLigneUnCompte"),
        _ => string.Format(Loc.T("Bibliotheque.LieuEnLigneComptes"), comptes)
    };

    /// <summary>Dépôt de lignes sur un lieu : un dossier (ou la bibliothèque, sans dossier) reçoit
    /// les parties, un tag les étiquette ; les autres lieux ignorent le dépôt.</summary>
    void OnPlaceDrop(BrowserPlace place, IReadOnlyList<int> indexes)
    {
        switch (place.Kind)
        {
            // The library root and Unfiled both mean "no folder", so the drop clears the folder.
            case BrowserPlaceKind.Library:
            case BrowserPlaceKind.Unfiled:
                _ = DropIntoFolder(indexes, null);
                break;
            case BrowserPlaceKind.Folder:
                _ = DropIntoFolder(indexes, place.Id);
                break;
            case BrowserPlaceKind.Tag:
                _ = DropOnTag(indexes, place.Id);
                break;
        }
    }

    /// <summary>Déplace les parties locales déposées, et importe les parties en ligne dans le dossier.</summary>
    async Task DropIntoFolder(IReadOnlyList<int> indexes, Guid? folderId)
    {
        // Local rows are moved first; only the online rows in the drop are then imported into the
        // same folder.
        await MoveRowsToFolder(indexes, folderId);
        var ephemeres = EphemeralAt(indexes);
        if (ephemeres.Count > 0)
        {
            await ImportEphemeral(ephemeres, folderId: folderId);
        }
    }

    /// <summary>Tag via glisser-déposer : les parties locales reçoivent le tag ; les parties en ligne
    /// sont importées puis étiquetées.</summary>
    async Task DropOnTag(IReadOnlyList<int> indexes, Guid tagId)
    {
        await ApplyTagToRows(indexes, tagId);
        var ephemeres = EphemeralAt(indexes);
        if (ephemeres.Count == 0)
        {
            return;
        }

        // Online games are imported without a folder and tagged one by one after import, since
        // only imported games have a local id.
        var importees = await ImportEphemeral(ephemeres);
        foreach (var partie in importees)
        {
            await LibraryService.Store.AddTagAsync(tagId, partie.Id);
        }

        // The place is reloaded only when something was imported, so the new games appear in it.
        if (importees.Count > 0)
        {
            await SwitchLibraryMode(_libraryMode); // the newly imported games join the place
        }
    }
}
