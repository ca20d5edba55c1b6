using System.Collections.Generic;

namespace Dallenex.Windows.Views.Packs;

/// <summary>
/// What the user chose on the review sheet: which elements to
/// install, and an optional force-conflicts policy.
/// </summary>
public sealed record PackInstallChoice(IReadOnlyList<string> ItemIds, string? ConflictPolicy);
