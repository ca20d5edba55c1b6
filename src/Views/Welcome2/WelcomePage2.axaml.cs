/*
 * One row in a recent-items list, with a command that opens the item.
 */
using System.Windows.Input;

namespace Dallenex.Windows.Views.Welcome2
{
	public sealed record RecentRow(
			string Symbole,
			string Titre,
			string SousTitre,
			string Infobulle,
			ICommand Ouvrir
	)
	{
		public bool ASousTitre => SousTitre.Length > 0;
	}
}
