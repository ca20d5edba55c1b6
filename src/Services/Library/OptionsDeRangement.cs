namespace Dallenex.Windows.Services.Library;

/// <param name="AvecDossiers">
/// Le préparatif reprend le chemin de dossier de chaque étude, exercice ou partie.
/// </param>
/// <param name="AvecEtiquettes">
/// Les noms d'étiquettes passent dans les brouillons de paquets.
/// </param>
public readonly record struct OptionsDeRangement(bool AvecDossiers, bool AvecEtiquettes);
