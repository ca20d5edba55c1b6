using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Dallenex.Windows.Views.Explorer;

/// <summary>
/// Un coup de l'explorateur, mis en forme prêt à l'écran.
/// </summary>
public sealed class ExplorerMoveItem
{
    public required string San { get; init; }

    public required int Games { get; init; }

    /// <summary>Les chiffres bruts du coup, quand ils sont connus.</summary>
    public int? WhiteWins { get; init; }
    public int? Draws { get; init; }
    public int? BlackWins { get; init; }

    /// <summary>Les pourcentages, pour l'affichage.</summary>
    public required double WhitePercent { get; init; }

    public required double DrawPercent { get; init; }

    public required double BlackPercent { get; init; }

    /// <summary>Le détail par source sur ce coup.</summary>
    public IReadOnlyList<ExplorerSourceItem> Sources { get; set; } = Array.Empty<ExplorerSourceItem>();
}

/// <summary>Une source d'un coup, mise en forme prête à l'écran.</summary>
public sealed class ExplorerSourceItem
{
	public required string Id { get; init; }

	public required string Title { get; init; }

	/// <summary>La partition (<see cref="ExplorerSourceRowKind"/>) de la source.</summary>
	public required ExplorerSourceRowKind Kind { get; init; }

	/// <summary>Le texte affiché à droite du titre.</summary>
	public string Trailing { get; init; } = string.Empty;
}

/// <summary>Un choix du sélecteur de base.</summary>
public sealed class ExplorerPickerItem
{
	public required string Id { get; init; }

	public required string Label { get; init; }
}

/// <summary>Une ligne de coup du panneau, mise en forme pour le <c>DataTemplate</c>.</summary>
public sealed class ExplorerMoveRow : INotifyPropertyChanged
{
	private bool _isExpanded;

    public event PropertyChangedEventHandler PropertyChanged;

	public required string San { get; init; }

	/// <summary>Le coup tel qu'il est affiché ; <see cref="San"/> reste utilisé pour l'identité.</summary>
	public required string Display { get; init; }

	public required string GamesText { get; init; }

	/// <summary>
	/// The three widths are required even when this is false, so the template decides from this
	/// flag whether they are shown.
	/// </summary>
	public required bool HasResults { get; init; }

	/// <summary>La largeur de chaque segment de la barre de répartition.</summary>
	public required double WhiteWidth { get; init; }
	public required double DrawWidth { get; init; }
	public required double BlackWidth { get; init; }

	/// <summary>L'infobulle de la barre.</summary>
	public required string Tooltip { get; init; }

	/// <summary>Le détail par source.</summary>
	public required IReadOnlyList<ExplorerSourceRow> Sources { get; init; }

	/// <summary>Seule une ligne avec du détail se plie.</summary>
	public bool Expandable => Sources.Count > 0;

	public bool IsExpanded
	{
		get => _isExpanded;

		set
		{
			// Returning on an unchanged value keeps a binding that writes back the same state from
			// raising change events again.
			if (_isExpanded == value)
			{
				return;
			}

			_isExpanded = value;
			Raise(nameof(IsExpanded));
			// Glyph depends on IsExpanded, so bound glyphs only refresh if it is raised too.
			Raise(nameof(Glyph));
		}
	}

	/// <summary><c>▸</c> replié, <c>▾</c> déplié ; un point pour une ligne qui n'a rien à montrer.</summary>
	public string Glyph => Expandable ? IsExpanded ? "▾" : "▸" : "●";

    /// <summary>8 pour la flèche ; 3 pour le point d'une ligne sans détail.</summary>
    public double GlyphSize => Expandable ? 8 : 3;

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>La ligne de source sous un coup déplié.</summary>
public sealed class ExplorerSourceRow
{
	public required string Id { get; init; }

	public required string Icon { get; init; }

	public required string Title { get; init; }

	public required string Trailing { get; init; }

	public required bool TrailingIsMono { get; init; }
}
