/*
 * Describes one missed exercise for display: its title, symbol and tooltip, plus a command that
 * replays it.
 */
using System.Windows.Input;

namespace Dallenex.Windows.Views.Training
{
	public sealed class ExerciceRate
	{
		public required string Titre { get; init; }
		public required string Symbole { get; init; }
		public required string Infobulle { get; init; }
		public required ICommand Rejouer { get; init; }
	}
}
