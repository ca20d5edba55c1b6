/*
 * Groups four fixed string verdict codes for packs, each a lowercase or camel-case word.
 */
namespace Dallenex.Windows.Views.Packs;

internal static class PackVerdicts
{
    public const string New = "new";
    public const string Update = "update";
    public const string Identical = "identical";
    public const string LocallyModified = "locallyModified";
}
