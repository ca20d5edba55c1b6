using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Packs;

/// <summary>
/// Formulaire de paquet : métadonnées (Nom, Auteur, Lien, Description, Emoji de
/// couverture), aperçu lecture seule du contenu et deux bascules. Deux modes vivent
/// ensemble : « Créer le paquet… » (formulaire vide) et « Republier… » (ciblé sur un paquet
/// existant : nom pré-rempli, bandeau de version en tête).
///
/// Callbacks : <see cref="Confirmed"/> porte les métadonnées sous forme d'une seule requête
/// <see cref="PackExportRequest"/> (nom, auteur, lien, description, emoji, deux drapeaux —
/// dossiers et étiquettes), <see cref="Cancelled"/> signale l'abandon.
/// </summary>
public partial class PackExportView : UserControl
{
    /// <summary>Emoji de couverture par défaut quand le champ est laissé vide.</summary>
    public const string EmojiParDefaut = "📦";

    /// <summary>Un emoji peut être composé de plusieurs caractères (drapeau = deux
    /// « Regional Indicator », famille = plusieurs joints par U+200D) tout en ne faisant
    /// qu'UN signe à l'écran. Le plafond compte donc des *éléments de texte* (grapheme
    /// clusters, UAX #29) : 2 signes = un emoji composé ou deux emojis de couverture.</summary>
    private const int SignesDeCouverture = 2;

    // Collection de l'aperçu du contenu.
    private readonly System.Collections.ObjectModel.ObservableCollection<PackContentLine> _contenu;

    /// <summary>Émis par « Créer le paquet… » / « Republier… ».</summary>
    public event Action<PackExportRequest>? Confirmed;

    /// <summary>Émis par « Annuler ».</summary>
    public event Action? Cancelled;

    public PackExportView()
    {
        // The collection must exist before InitializeComponent and ConfigureCreate, because
        // UpdateConfirmState reads _contenu.Count.
        _contenu = [];

        InitializeComponent(true);

        Contents.ItemsSource = _contenu;

        // Mode « Créer » par défaut, contenu vide ; le focus se pose sur le champ Nom
        // une fois la vue attachée.
        ConfigureCreate(null);
        SetContents(0, 0, 0);

        // Focus is posted at Loaded priority so that it runs after the view is laid out, once the
        // box can take focus.
        AttachedToVisualTree += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => NameBox.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);
    }

    public PackMode Mode { get; private set; } = PackMode.Create;

    /// <summary>Mode « Créer… » : pas de bandeau d'en‑tête, action « Créer le paquet… »,
    /// formulaire vide. <paramref name="auteurRetenu"/> pré-remplit le dernier auteur
    /// validé.</summary>
    public void ConfigureCreate(string? auteurRetenu = null)
    {
        Mode = PackMode.Create;

        TitleText.Text = Loc.T("Paquets.CreerUnPaquet");
        SubtitleText.Text = Loc.T("Paquets.CreerSousTitre");
        ConfirmButton.Content = Loc.T("Paquets.CreerLePaquetBouton");
        RepublishBanner.IsVisible = false;

        NameBox.Text = string.Empty;
        // The author may be pre-filled, but the name starts empty, so confirm stays disabled until
        // a name is typed.
        AuthorBox.Text = auteurRetenu ?? string.Empty;
        LinkBox.Text = string.Empty;
        DescriptionBox.Text = string.Empty;
        SetEmoji(EmojiParDefaut);
        FoldersToggle.IsChecked = true;
        TagsToggle.IsChecked = true;
        // This is called last, after every field it reads has been set.
        UpdateConfirmState();
    }

    /// <summary>
    /// Mode « Republier… » (republication d'un paquet existant). Nom pré-rempli avec celui
    /// du paquet, bandeau de version en tête (nom et version à venir), action
    /// « Republier ».
    /// </summary>
    public void ConfigureRepublish(string nomDuPaquet, int versionAVenir, string? auteurRetenu = null)
    {
        Mode = PackMode.Republish;

        TitleText.Text = Loc.T("Paquets.RepublierLePaquet");
        SubtitleText.Text = Loc.T("Paquets.RepublierSousTitre");
        ConfirmButton.Content = Loc.T("Paquets.RepublierBouton");

        RepublishBanner.IsVisible = true;
        RepublishName.Text = nomDuPaquet;
        RepublishVersion.Text = Loc.T("Paquets.VersionMinuscule", versionAVenir);

        // The name is pre-filled, so with an author and some content the button can be enabled at
        // once.
        NameBox.Text = nomDuPaquet;
        AuthorBox.Text = auteurRetenu ?? string.Empty;
        LinkBox.Text = string.Empty;
        DescriptionBox.Text = string.Empty;
        SetEmoji(EmojiParDefaut);
        FoldersToggle.IsChecked = true;
        TagsToggle.IsChecked = true;
        UpdateConfirmState();
    }

    /// <summary>
    /// Remplit l'aperçu « Contenu » depuis le comptage de la racine (études, exercices,
    /// parties). Aucun contenu → état vide neutre, bouton de confirmation désactivé.
    /// </summary>
    public void SetContents(int etudes, int exercices, int parties)
    {
        // The preview is rebuilt from scratch, so repeated calls never stack lines. A zero count
        // gives no line.
        _contenu.Clear();
        if (etudes > 0)
            _contenu.Add(new PackContentLine { Icon = "IconBooksVerticalFill", Text = Accorde(etudes, "Paquets.NatureEtudeUn", "Paquets.NatureEtudePluriel") });
        if (exercices > 0)
            _contenu.Add(new PackContentLine { Icon = "IconGraduationcapFill", Text = Accorde(exercices, "Paquets.NatureExerciceUn", "Paquets.NatureExercicePluriel") });
        if (parties > 0)
            _contenu.Add(new PackContentLine { Icon = "IconSquareGrid3x3Fill", Text = Accorde(parties, "Paquets.NaturePartieUn", "Paquets.NaturePartiePluriel") });

        // The confirm rule depends on the content count, so it is recomputed here as well as on
        // each text change.
        var vide = _contenu.Count == 0;
        Contents.IsVisible = !vide;
        EmptyContentsText.IsVisible = vide;
        UpdateConfirmState();
    }

    /// <summary>L'emoji de couverture tel qu'il est, borné à <see cref="SignesDeCouverture"/>
    /// signes.</summary>
    public string Emoji => PremiersSignes(EmojiBox.Text ?? string.Empty, SignesDeCouverture);

    /// <summary>Pose le focus sur le champ Nom.</summary>
    public void FocusName() => NameBox.Focus();

    /// <summary>
    /// Only exactly 1 takes the singular key. Zero never reaches here, because SetContents filters
    /// it out.
    /// </summary>
    private static string Accorde(int nombre, string cleUn, string clePluriel)
        => Loc.T("Paquets.CompteSimple", nombre, Loc.T(nombre == 1 ? cleUn : clePluriel));

    /// <summary>Pose l'emoji de couverture en bornant ce qui s'affiche, sans déclencher
    /// <see cref="OnEmojiChanged"/>.</summary>
    private void SetEmoji(string emoji)
    {
        // The flag is raised before writing Text so that OnEmojiChanged ignores this programmatic
        // change.
        _bornageEnCours = true;
        EmojiBox.Text = PremiersSignes(emoji ?? string.Empty, SignesDeCouverture);
        EmojiBox.CaretIndex = EmojiBox.Text.Length;
        _bornageEnCours = false;
    }

    /// <summary>
    /// Les <paramref name="combien"/> premiers *éléments de texte* (UAX #29 : un émoji
    /// composé — drapeau = deux « Regional Indicator », famille = plusieurs joints — compte
    /// pour UN, là où la simple coupe par caractères UTF‑16 le scinde). Le texte est rendu
    /// à l'identique s'il tient déjà dans le plafond (même instance).
    /// </summary>
    internal static string PremiersSignes(string texte, int combien)
    {
        // An empty string is returned as is, without starting the enumerator.
        if (texte.Length == 0) return texte;

        var grapheme = StringInfo.GetTextElementEnumerator(texte);
        var elements = 0;
        while (grapheme.MoveNext())
        {
            // The check runs before counting, so the cut falls at the start of element number
            // combien+1. For example, "ab😀" with combien 2 gives "ab". If the loop ends without
            // reaching the cap, the same instance is returned.
            if (elements == combien)
                return texte[..grapheme.ElementIndex];
            elements++;
        }

        return texte;
    }

    /// <summary>Rogne tout ce qui dépasse le plafond (un collage peut en mettre autant
    /// qu'on veut). <c>_bornageEnCours</c> empêche le rappel de se rogner lui-même en
    /// boucle.</summary>
    private void OnEmojiChanged(object? sender, TextChangedEventArgs e)
    {
        // Setting EmojiBox.Text below raises TextChanged again. This flag stops that nested call
        // from trimming a second time.
        if (_bornageEnCours) return;

        var texte = EmojiBox.Text ?? string.Empty;
        var propre = PremiersSignes(texte, SignesDeCouverture);
        // If the text is already within the cap, nothing is rewritten, so the caret stays where
        // the user put it while typing.
        if (string.Equals(propre, texte, StringComparison.Ordinal)) return;

        _bornageEnCours = true;
        EmojiBox.Text = propre;
        // After a trim, the caret goes to the end, because its old position may lie beyond the
        // shortened text.
        EmojiBox.CaretIndex = propre.Length;
        _bornageEnCours = false;
    }

    private bool _bornageEnCours;

    /// <summary>Nom, Auteur et au moins un élément de contenu sont requis.</summary>
    private void UpdateConfirmState()
        => ConfirmButton.IsEnabled = NomRogne.Length > 0
            && AuteurRogne.Length > 0
            && _contenu.Count > 0;

    private string NomRogne   => (NameBox.Text   ?? string.Empty).Trim();
    private string AuteurRogne => (AuthorBox.Text ?? string.Empty).Trim();

    private void OnRequiredFieldChanged(object? sender, TextChangedEventArgs e)
        => UpdateConfirmState();

    private void OnFieldKeyDown(object? sender, KeyEventArgs e)
    {
        // Entrée valide depuis le champ si le formulaire est complet, sinon ne fait
        // rien (le bouton est désactivé).
        if (e.Key != Key.Enter) return;

        e.Handled = true;
        Commit();
    }

    private void OnConfirm(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Commit();

    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Cancelled?.Invoke();

    private void Commit()
    {
        // Enter reaches here even when the button is disabled, so the same Name, Author and
        // content rule is checked again.
        if (!ConfirmButton.IsEnabled) return;

        // A blank or whitespace-only emoji falls back to EmojiParDefaut, so the request never
        // carries an empty emoji.
        var emoji = Emoji.Trim();
        Confirmed?.Invoke(new PackExportRequest
        {
            Name = NomRogne,
            Author = AuteurRogne,
            Link = (LinkBox.Text ?? string.Empty).Trim(),
            Description = (DescriptionBox.Text ?? string.Empty).Trim(),
            Emoji = emoji.Length > 0 ? emoji : EmojiParDefaut,
            IncludeFolders = FoldersToggle.IsChecked ?? false,
            IncludeTags = TagsToggle.IsChecked ?? false,
        });
    }

    /// <summary>Création ou republication : « Créer » n'a pas de cible, « Republier »
    /// prend un paquet existant.</summary>
    public enum PackMode
    {
        Create,
        Republish,
    }
}
