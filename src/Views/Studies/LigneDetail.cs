namespace Dallenex.Windows.Views.Studies;

/// <summary>Paire intitulé/valeur d'une ligne de détail.</summary>
public sealed record LigneDetail(string Intitule, string Valeur);
