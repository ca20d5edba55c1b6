using Avalonia;
using Avalonia.Media;
using System.ComponentModel;
using Avalonia.VisualTree;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;

namespace Dallenex.Windows.Views.MoveList
{
    /// <summary>Le coup écrit, tel que la liste le montre.
    ///
    /// Le SAN, puis selon le coup une pastille de classe, le symbole, la marque
    /// hors livre, le point de note, la bifurcation et l'évaluation. Lié au
    /// coup : l'affichage suit ses changements.</summary>
    public sealed partial class JetonDeCoup : Border
    {
        public static readonly StyledProperty<HalfMove> CoupProperty =
            AvaloniaProperty.Register<JetonDeCoup, HalfMove>(nameof(Coup));

        /// <summary>Le coup que ce jeton affiche.</summary>
        public HalfMove Coup
        {
            get => GetValue(CoupProperty);
            set => SetValue(CoupProperty, value);
        }

        private MoveListControl _proprietaire;

        // Le coup écouté : seulement tant que le jeton est dans l'arbre visuel,
        // et toujours celui que porte Coup.
        private HalfMove _ecoute;
        private bool _attache;

        private readonly Avalonia.Controls.TextBlock _san;
        private Avalonia.Controls.StackPanel _rangee;  // rangée + symbole quand le coup en porte un
        private Avalonia.Controls.Panel _pile;         // empile les liserés sur le contenu
        private Avalonia.Controls.Shapes.Ellipse _pastilleClasse;
        private Avalonia.Controls.TextBlock _symbole;
        private Avalonia.Controls.TextBlock _horsLivre;  // hors du répertoire, après le symbole
        private Avalonia.Controls.Shapes.Ellipse _pointDeNote;  // trace d'une note jointe
        private Avalonia.Controls.StackPanel _branche;   // bifurcation : ⑂ + nombre, après la note
        private Avalonia.Controls.TextBlock _brancheGlyphe;
        private Avalonia.Controls.TextBlock _brancheNombre;
        private Avalonia.Controls.TextBlock _eval;
        private Avalonia.Controls.Shapes.Rectangle _liserePointille;

        public JetonDeCoup()
        {
            _san = new Avalonia.Controls.TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Child = _san;
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(3);
            Cursor = new Cursor(StandardCursorType.Hand);
            PointerPressed += SurAppui;
            DoubleTapped += SurDoubleTape;
        }

        internal JetonDeCoup(HalfMove coup, MoveListControl proprietaire)
            : this()
        {
            _proprietaire = proprietaire;
            // Setting Coup goes through OnPropertyChanged, which subscribes and applies;
            // _proprietaire is set first so it is ready when that runs.
            Coup = coup;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property != CoupProperty) return;
            Reecouter();
            Appliquer();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // A token built without an owner finds it among its ancestors on attach; one given in
            // the constructor keeps it.
            _proprietaire ??= this.FindAncestorOfType<MoveListControl>();
            _attache = true;
            Reecouter();
            Appliquer();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            _attache = false;
            if (_ecoute is null) return;
            _ecoute.PropertyChanged -= SurCoupChange;
            _ecoute = null;
        }

        private void Reecouter()
        {
            // Detached, the expected move is null, so a Coup change while detached subscribes to
            // nothing.
            HalfMove attendu = _attache ? Coup : null;
            // Same move: nothing to do, which avoids subscribing the same handler twice.
            if (ReferenceEquals(_ecoute, attendu)) return;
            if (_ecoute != null) _ecoute.PropertyChanged -= SurCoupChange;
            _ecoute = attendu;
            if (_ecoute != null) _ecoute.PropertyChanged += SurCoupChange;
        }

        private void SurCoupChange(object sender, PropertyChangedEventArgs e)
        {
            Appliquer();
        }

        private void SurAppui(object sender, PointerPressedEventArgs e)
        {
            HalfMove coup = Coup;
            if (coup is null) return;

            if (MoveListControl.IsRightClick(this, e))
                _proprietaire?.ReportContextClick(coup, this);
            else
                _proprietaire?.ReportClick(coup);
        }

        private void SurDoubleTape(object sender, TappedEventArgs e)
        {
            HalfMove coup = Coup;
            if (coup is null) return;

            _proprietaire?.ReportDoubleClick(coup);
        }

        private void Appliquer()
        {
            HalfMove coup = Coup;
            // With no move the token hides itself instead of throwing; children already created
            // stay in place.
            if (coup is null) { IsVisible = false; return; }

            IsVisible = true;

            bool estVariante = coup.IsVariation;
            Padding = estVariante ? new Thickness(3, 1) : new Thickness(5, 2);
            HorizontalAlignment = estVariante ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
            Background = coup.CellBackground;

            // Sans rangée, l'opacité porte sur le texte seul ; avec elle, sur la rangée entière.
            if (_rangee != null) _rangee.Spacing = estVariante ? 2 : 3;
            // Opacity is applied to the outer element only; once a row exists the move text is
            // reset to 1 so the two do not multiply, for example 0.5 × 0.5 = 0.25.
            Avalonia.Controls.Control enteteTexte = (Avalonia.Controls.Control)_rangee ?? _san;
            if (_rangee != null) _san.Opacity = 1;
            enteteTexte.Opacity = coup.ContentOpacity;
            _san.Text = coup.SanText;
            _san.FontSize = coup.SanFontSize;
            _san.FontWeight = coup.SanWeight;
            _san.FontStyle = coup.SanStyle;
            _san.Foreground = coup.SanBrush;

            // Chaque élément n'est créé que lorsque le coup en porte un, puis reste.
            if (coup.ShowClassDot || _pastilleClasse != null)
            {
                _pastilleClasse ??= Inserer(new Ellipse { Width = 4, Height = 4, VerticalAlignment = VerticalAlignment.Center }, 0);
                _pastilleClasse.IsVisible = coup.ShowClassDot;
                _pastilleClasse.Fill = coup.ClassDotBrush;
            }

            if (coup.HasSymbol || _symbole != null)
            {
                _symbole ??= Inserer(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, 2);
                _symbole.IsVisible = coup.HasSymbol;
                _symbole.Text = coup.SymbolText;
                _symbole.FontSize = coup.SymbolFontSize;
                _symbole.Foreground = coup.SymbolBrush;
            }

            if (coup.OutOfBook || _horsLivre != null)
            {
                if (_horsLivre == null)
                {
                    _horsLivre = Inserer(new TextBlock
                    {
                        Text = "📕",
                        VerticalAlignment = VerticalAlignment.Center
                    }, 3);
                    ToolTip.SetTip(_horsLivre, Localization.Loc.T("ListeCoups.CoupHorsRepertoireEtude"));
                }
                _horsLivre.IsVisible = coup.OutOfBook;
                _horsLivre.FontSize = coup.BookFontSize;
            }

            // Un coup portant une note : un point discret après le symbole.
            if (coup.HasComment || _pointDeNote != null)
            {
                if (_pointDeNote == null)
                {
                    _pointDeNote = Inserer(new Ellipse { VerticalAlignment = VerticalAlignment.Center }, 4);
                    ToolTip.SetTip(_pointDeNote, Localization.Loc.T("ListeCoups.NoteAttacheeCoup"));
                }
                _pointDeNote.IsVisible = coup.HasComment;
                _pointDeNote.Width = coup.CommentDotSize;
                _pointDeNote.Height = coup.CommentDotSize;
                _pointDeNote.Fill = coup.AccentBrush;
            }

            // Le coup ouvre une variante : « ⑂ » et le nombre, après la note
            if (coup.HasBranch || _branche != null)
            {
                if (_branche == null)
                {
                    _brancheGlyphe = new TextBlock { Text = "⑂", FontWeight = global::Avalonia.Media.FontWeight.SemiBold };
                    _brancheNombre = new TextBlock { FontWeight = global::Avalonia.Media.FontWeight.SemiBold };
                    _branche = Inserer(new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { _brancheGlyphe, _brancheNombre }
                    }, 5);
                }
                _branche.IsVisible = coup.HasBranch;
                ToolTip.SetTip(_branche, coup.BranchTooltip);
                _brancheGlyphe.FontSize = coup.BranchGlyphSize;
                _brancheGlyphe.Foreground = coup.BranchBrush;
                _brancheNombre.FontSize = coup.BranchCountSize;
                // The count is shown even when it is 0 or 1; HasBranch alone decides whether the
                // whole group is visible.
                _brancheNombre.Text = coup.BranchCount.ToString();
                _brancheNombre.Foreground = coup.BranchBrush;
            }

            // La ligne d'évaluation, monospace pour l'alignement des décimales
            if (coup.ShowEval || _eval != null)
            {
                _eval ??= Inserer(new TextBlock
                {
                    FontFamily = Consolas,
                    VerticalAlignment = VerticalAlignment.Center
                }, 6);
                _eval.IsVisible = coup.ShowEval;
                _eval.Text = coup.EvalText;
                _eval.FontSize = coup.EvalFontSize;
                _eval.Foreground = coup.EvalBrush;
            }

            // Un coup éphémère porte un liseré pointillé par-dessus le contenu.
            if (coup.IsEphemeral || _liserePointille != null)
            {
                if (_liserePointille == null)
                {
                    _liserePointille = new Rectangle
                    {
                        StrokeThickness = 1,
                        StrokeDashArray = [2, 2],
                        RadiusX = 3,
                        RadiusY = 3,
                        IsHitTestVisible = false
                    };
                    AssurerPile().Children.Add(_liserePointille);
                }
                _liserePointille.IsVisible = coup.IsEphemeral;
                _liserePointille.Stroke = coup.EphemeralStroke;
            }

            // Le coup mis en évidence est encadré
            BorderBrush = coup.IsHighlighted ? coup.HighlightStroke : Brushes.Transparent;
        }

        /// <summary>Insère à sa place un enfant de la rangée : pastille, symbole,
        /// marque hors livre, note, bifurcation, évaluation. Le rang d'un élément
        /// ne dépend que des frères déjà présents avant lui.</summary>
        private T Inserer<T>(T enfant, int rang) where T : Avalonia.Controls.Control
        {
            Avalonia.Controls.StackPanel rangee = AssurerRangee();
            int index = 0;
            if (rang > 0 && _pastilleClasse != null) index++;
            // The move text is always in the row, so it is counted without testing.
            if (rang > 1) index++;                // le texte du coup
            if (rang > 2 && _symbole != null) index++;
            if (rang > 3 && _horsLivre != null) index++;
            if (rang > 4 && _pointDeNote != null) index++;
            if (rang > 5 && _branche != null) index++;
            rangee.Children.Insert(index, enfant);
            return enfant;
        }

        /// <summary>Assure la rangée texte + symbole. Sans élément annexe — le cas de
        /// presque chaque coup — le texte reste l'enfant direct du jeton. La rangée
        /// se forme au premier élément à insérer.</summary>
        private Avalonia.Controls.StackPanel AssurerRangee()
        {
            if (_rangee != null) return _rangee;
            // With no move, the tighter variation spacing is used; Appliquer corrects the spacing
            // on its next pass.
            bool estVariante = Coup?.IsVariation ?? true;
            _rangee = new Avalonia.Controls.StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = estVariante ? 2 : 3,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A control can have only one parent: the text has to leave the token, or the stack,
            // before entering the row.
            Detacher(_san);
            _rangee.Children.Add(_san);
            // The row takes the text's old place: under the stack when one exists, otherwise as
            // the direct child.
            Rattacher(_rangee);
            return _rangee;
        }

        /// <summary>Assure la pile d'accueil des liserés.</summary>
        private Avalonia.Controls.Panel AssurerPile()
        {
            if (_pile != null) return _pile;
            // Wraps whatever is currently the content, either the row or the bare text, so the
            // border is drawn over it.
            Avalonia.Controls.Control contenu = (Avalonia.Controls.Control)_rangee ?? _san;
            _pile = new Avalonia.Controls.Panel();
            Detacher(contenu);
            _pile.Children.Add(contenu);
            Child = _pile;
            return _pile;
        }

        /// <summary>Retire l'enfant d'où il gît — enfant direct du jeton ou de la pile.</summary>
        private void Detacher(Avalonia.Controls.Control enfant)
        {
            if (ReferenceEquals(Child, enfant)) Child = null;
            else _pile?.Children.Remove(enfant);
        }

        /// <summary>Fixe l'enfant du jeton, en passant par la pile s'il la porte déjà.</summary>
        private void Rattacher(Avalonia.Controls.Control contenu)
        {
            // Inserted at index 0 so the content stays below the borders already stacked on top of
            // it.
            if (_pile != null) _pile.Children.Insert(0, contenu);
            else Child = contenu;
        }

        /// <summary>
        /// A single shared instance for every token.
        /// </summary>
        private static readonly global::Avalonia.Media.FontFamily Consolas = new("Consolas");
    }
}
