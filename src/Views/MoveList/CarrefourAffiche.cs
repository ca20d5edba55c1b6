using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Input;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.MoveList
{
    /// <summary>
    /// Les carrefours d'une partie captée, en liste de lecture.
    ///
    /// Un carrefour par coup remplacé. Chaque option y tient une ligne avec sa
    /// lettre, sa perte, sa note et les commentaires de ses coups ; ses
    /// sous-variantes se rangent en dessous, repliées au-delà d'une certaine
    /// profondeur.
    /// </summary>
    public sealed class CarrefourAffiche
    {
        /// <summary>
        /// Builds one block per replaced move: one OptionAffichee per option, in the order of
        /// rangee.Options, and the index passed on fixes each option's tint.
        /// </summary>
        public CarrefourAffiche(
            CrossroadsRow rangee,
            MoveListPalette palette,
            StudyTreeAnalysis analyse,
            Action<HalfMove> surClicTitre = null,
            Action<CrossroadsOption, CrossroadsRow> surDeplier = null,
            CommentDisplayMode mode = CommentDisplayMode.Compact)
        {
            Rangee = rangee;
            CoupRemplace = rangee.Replaced.SanText;
            TeinteTitre = palette.TextTertiaryBrush;

            // Le bandeau du bloc annonce en clair l'option qu'il défend, en nommant
            // le remplacé — « Mieux que Nf5 », pas « Mieux que lui-même ».
            AMieux = rangee.BestOptionBeatsStudyChoice;
            // The text is only formatted when the best option beats the study choice; otherwise
            // Mieux stays null and the banner has nothing to show.
            Mieux = AMieux
                ? string.Format(Localization.Loc.T("ListeCoups.MieuxQue"), CoupRemplace)
                : null;
            TeinteMieux = new ImmutableSolidColorBrush(palette.WarningColor);

            Infobulle = string.Format(Localization.Loc.T("ListeCoups.CesSuitesRemplacent"), CoupRemplace);

            // The callback may be null; a click then does nothing rather than failing.
            ClicTitre = new RelayCommand(() => surClicTitre?.Invoke(rangee.Replaced));

            var options = new List<OptionAffichee>(rangee.Options.Count);
            // The index i is the option's rank: it picks its tint through palette.OptionTint, so
            // reordering Options changes the colours.
            for (int i = 0; i < rangee.Options.Count; i++)
                options.Add(new OptionAffichee(rangee, rangee.Options[i], i, palette, analyse, surDeplier, mode, surClicTitre));
            Options = options;

            // Fill and border are translucent versions of palette colours (45 % and 70 % opacity),
            // so the block stays light over the list background.
            Fond = new ImmutableSolidColorBrush(palette.BackgroundSubtle, 0.45);
            Bordure = new ImmutableSolidColorBrush(palette.Divider, 0.7);
        }

        public CrossroadsRow Rangee { get; }

        public System.Windows.Input.ICommand ClicTitre { get; }

        public string CoupRemplace { get; }
        public IBrush TeinteTitre { get; }
        public string Infobulle { get; }

        /// <summary>La meilleure suite met « Mieux que … » — les options portent la preuve.</summary>
        public bool AMieux { get; }
        public string Mieux { get; }
        public IBrush TeinteMieux { get; }

        public IReadOnlyList<OptionAffichee> Options { get; }

        public IBrush Fond { get; }
        public IBrush Bordure { get; }

        /// <summary>
        /// Text sizes follow MoveListControl.TextScale; at a scale of 1.5 the glyph is 12, the move
        /// 15 and the banner 13.5.
        /// </summary>
        public double TailleGlyphe => 8 * MoveListControl.TextScale;

        public double TailleCoup => 10 * MoveListControl.TextScale;

        public double TailleMieux => 9 * MoveListControl.TextScale;
    }

    /// <summary>L'insigne d'une option d'un carrefour : sa lettre, sa perte et,
    /// quand l'analyse la connaît, sa note.</summary>
    public sealed class OptionAffichee
    {
        /// <summary>
        /// rang picks the tint shared by the letter, the active fill and the active border, so the
        /// same option keeps one colour throughout.
        /// </summary>
        public OptionAffichee(
            CrossroadsRow rangee,
            CrossroadsOption option,
            int rang,
            MoveListPalette palette,
            StudyTreeAnalysis analyse,
            Action<CrossroadsOption, CrossroadsRow> surDeplier = null,
            CommentDisplayMode mode = CommentDisplayMode.Compact,
            Action<HalfMove> surClicCoup = null)
        {
            Option = option;
            Rangee = rangee;

            Deplier = new RelayCommand(() => surDeplier?.Invoke(option, rangee));
            Lettre = option.Letter;
            TeinteLettre = new ImmutableSolidColorBrush(palette.OptionTint(rang));

            // La perte de l'option : le joueur mesure le coût du choix d'un regard,
            // sans ouvrir le détail. Vide pour la principale.
            Perte = option.LossLabel;
            // LossLabel must not be null here, since its Length is read; the main option gives an
            // empty string, which hides the loss.
            APerte = Perte.Length > 0;
            TeintePerte = new ImmutableSolidColorBrush(TeintureDePerte(option.Loss, palette));

            Active = option.ContainsCurrent;
            // Only the option crossed by the current move gets a tinted fill and border; the
            // others stay transparent so the layout does not shift.
            FondActif = Active ? new ImmutableSolidColorBrush(palette.OptionTint(rang), 0.12) : Brushes.Transparent;
            BordureActive = Active ? new ImmutableSolidColorBrush(palette.OptionTint(rang), 0.9) : Brushes.Transparent;

            // La note de l'option vient de l'analyse de l'arbre, au dernier coup de la suite.
            StudyLineVerdict verdict = analyse?.Line(option.Moves[^1].NodeId);
            AScore = verdict != null;
            if (verdict != null)
            {
                Score = CrossroadsView.FormatPawns(verdict.Cp, verdict.Mate);
                Color tinte = palette.OutcomeTint(verdict.Outcome);
                TeinteScore = new ImmutableSolidColorBrush(tinte);
                FondScore = new ImmutableSolidColorBrush(tinte, 0.14);
            }

            // Replié dès que le rabat met les sous-variantes hors champ. Une option
            // dépliée à la main, ou dont la branche porte le coup courant, reste ouverte.
            bool rabat = rangee.Depth + 1 >= 3;
            // A folded option still opens when the user unfolded it or when its subtree holds the
            // current move, so the current position is never hidden.
            Deplie = option.IsExpanded || !rabat || option.SubtreeHoldsCurrent;
            ASousCarrefours = option.SubCrossroads.Count > 0;
            // When folded, the list is empty instead of null, so a bound items control gets
            // nothing to draw.
            SousCarrefours = ASousCarrefours && Deplie ? option.SubCrossroads : [];

            // Commentaires : un par coup portant une note, dans l'ordre de la suite ;
            // vide quand l'affichage ne montre pas de texte.
            var commentaires = new List<CommentaireAffiche>();
            // Modes that show no text skip the loop entirely; Commentaires is then empty and
            // ACommentaires false.
            if (CommentDisplayModeInfo.ShowsText(mode))
            {
                foreach (HalfMove coup in option.Moves)
                {
                    if (coup.HasComment) commentaires.Add(new CommentaireAffiche(coup, palette, mode, surClicCoup));
                }
            }
            Commentaires = commentaires;
            ACommentaires = commentaires.Count > 0;

            int nombre = option.NestedCrossroadsCount;
            // Only a count of exactly 1 takes the singular; every other count, 0 included, goes
            // through the plural format.
            LibelleReplie = nombre == 1
                ? Localization.Loc.T("ListeCoups.UneSousVariante")
                : string.Format(Localization.Loc.T("ListeCoups.NSousVariantes"), nombre);
            FondReplie = palette.Accent15;
            TeinteReplie = palette.AccentBrush;
        }

        public CrossroadsOption Option { get; }
        public CrossroadsRow Rangee { get; }

        public System.Windows.Input.ICommand Deplier { get; }

        public string Lettre { get; }
        public IBrush TeinteLettre { get; }

        /// <summary>« −12 » pour une option qui perd encore. Vide pour la principale.</summary>
        public string Perte { get; }
        public bool APerte { get; }
        public IBrush TeintePerte { get; }

        /// <summary>Vrai pour l'option que traverse le coup courant.</summary>
        public bool Active { get; }
        public IBrush FondActif { get; }
        public IBrush BordureActive { get; }

        public bool AScore { get; }
        public string Score { get; } = "";
        public IBrush TeinteScore { get; } = Brushes.Gray;
        public IBrush FondScore { get; } = Brushes.Transparent;

        /// <summary>Les commentaires des coups de la suite, dans l'ordre.</summary>
        public IReadOnlyList<CommentaireAffiche> Commentaires { get; }

        public bool ACommentaires { get; }

        /// <summary>Présence des sous-variantes ; elles ne se montrent que déployées.</summary>
        public bool ASousCarrefours { get; }
        public bool Deplie { get; }
        /// <summary>
        /// Replie and SousCarrefoursVisibles never hold together, and both are false when the
        /// option has no sub-crossroads.
        /// </summary>
        public bool Replie => ASousCarrefours && !Deplie;
        public bool SousCarrefoursVisibles => ASousCarrefours && Deplie;
        public IReadOnlyList<CrossroadsRow> SousCarrefours { get; }

        public string LibelleReplie { get; }
        public IBrush FondReplie { get; }
        public IBrush TeinteReplie { get; }

        public double TailleLettre => 9 * MoveListControl.TextScale;

        public double TaillePerte => 7 * MoveListControl.TextScale;

        public double TailleScore => 10 * MoveListControl.TextScale;

        public double TailleReplie => 9 * MoveListControl.TextScale;

        /// <summary>La couleur de la perte : sous trois, la couleur du succès ;
        /// sous dix, celle du texte ordinaire ; sous quinze, l'orange ; au-delà,
        /// le rouge. Sans perte connue, le texte ordinaire.</summary>
        private static Color TeintureDePerte(double? perte, MoveListPalette palette)
        {
            // Thresholds are strict: 2.9 is green, 3 the plain text colour, 9.9 still plain, 10
            // orange, 14.9 orange, 15 red.
            if (perte is not { } valeur) return palette.TextTertiary;
            if (valeur < 3) return palette.SuccessColor;
            if (valeur < 10) return palette.TextTertiary;
            if (valeur < 15) return palette.WarningColor;
            return palette.ErrorColor;
        }
    }

    /// <summary>Un commentaire du livre, sous l'option qui le porte, précédé du
    /// numéro du coup qu'il habille.
    ///
    /// L'ouvrage pose sa note sur un coup qui n'est pas toujours celui du joueur ;
    /// le numéro dit lequel.</summary>
    public sealed class CommentaireAffiche
    {
        public CommentaireAffiche(
            HalfMove coup,
            MoveListPalette palette,
            CommentDisplayMode mode,
            Action<HalfMove> surClic)
        {
            Coup = coup.NumberedLabel;
            // A missing comment shows as an empty string rather than null.
            Texte = coup.Comment ?? "";

            // Le cadran « Commentaires » : taille, style et interligne
            // viennent de l'affichage choisi, et non de constantes.
            TailleCoup = 9 * MoveListControl.TextScale;
            TeinteCoup = palette.TextTertiaryBrush;
            Taille = CommentDisplayModeInfo.FontSize(mode);
            Style = CommentDisplayModeInfo.FontStyle(mode);
            Interligne = CommentDisplayModeInfo.LineHeight(mode);
            MaxLignes = CommentDisplayModeInfo.MaxLines(mode);
            // Only the Article mode uses the secondary text colour and an accent rule; every other
            // mode stays tertiary with a transparent rule.
            Teinte = mode == CommentDisplayMode.Article ? palette.TextSecondaryBrush : palette.TextTertiaryBrush;
            Article = mode == CommentDisplayMode.Article;
            Filet = Article ? palette.Accent45 : Brushes.Transparent;

            // Un clic ouvre le coup commenté.
            Clic = new RelayCommand(() => surClic?.Invoke(coup));
        }

        public System.Windows.Input.ICommand Clic { get; }

        public string Coup { get; }
        public string Texte { get; }
        public double TailleCoup { get; }
        public IBrush TeinteCoup { get; }

        // Le cadran : taille, style, interligne, lignes maxi et aspect.
        public double Taille { get; }
        public FontStyle Style { get; }
        public double Interligne { get; }
        public int MaxLignes { get; }
        public IBrush Teinte { get; }

        /// <summary>Vrai pour l'affichage « Article », avec un filet d'accent.</summary>
        public bool Article { get; }

        /// <summary>L'inverse : le coup et sa note sur une seule ligne.</summary>
        public bool EnLigne => !Article;
        public IBrush Filet { get; }
    }
}
