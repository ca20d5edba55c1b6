/*
 * Checks Loc.T: a known key returns its French text, an unknown key comes back unchanged, and
 * arguments fill the text's placeholders.
 */
using Dallenex.Windows.Localization;

namespace Dallenex.Tests;

public class LocalizationTests
{
    [Fact]
    public void A_key_reads_its_French_text_and_an_unknown_key_reads_itself()
    {
        Assert.Equal("Actions", Loc.T("Accueil.Actions"));
        Assert.Equal("Cle.Inconnue", Loc.T("Cle.Inconnue"));
    }

    [Fact]
    public void A_key_with_arguments_is_formatted()
    {
        var texte = Loc.T("Accueil.NPartiesBibliotheque", 12);
        Assert.Contains("12", texte);
        Assert.DoesNotContain("{0}", texte);
    }
}
