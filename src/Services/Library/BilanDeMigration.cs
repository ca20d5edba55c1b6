namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Bilan d'une migration : geste retenu, nombre de fichiers purgés et d'entrées retirées.
/// </summary>
public readonly record struct BilanDeMigration(
    GesteDeMigration Geste,
    int FichiersPurges,
    int EntreesRetirees);
