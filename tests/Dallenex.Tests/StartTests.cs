/*
 * Checks start-up behaviour: a held single-instance claim blocks a second claim and receives the
 * path that a second launch sends, journal lines are appended after outside writes, and the hub
 * window first shows the welcome view.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views;
using Dallenex.Windows.Views.Welcome2;

namespace Dallenex.Tests;

public class StartTests
{
    [Fact]
    public async Task One_instance_per_session_and_a_second_launch_hands_its_pack_to_the_first()
    {
        // Held until the method ends; while it is held, a second Reclamer returns null.
        using var premiere = InstanceUnique.Reclamer();
        Assert.NotNull(premiere);
        Assert.Null(InstanceUnique.Reclamer());

        // TrySetResult ignores repeated wake-ups, and WaitAsync fails the test after five seconds
        // instead of hanging.
        var recu = new TaskCompletionSource<string?>();
        premiere!.EcouterLesReveils(p => recu.TrySetResult(p));
        var reponse = InstanceUnique.ReveillerLExistante("/tmp/cours.dallenex");

        Assert.Equal(InstanceUnique.ReponseAuReveil.Reveillee, reponse);
        Assert.Equal("/tmp/cours.dallenex", await recu.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void Each_journal_line_lands_at_the_end_of_the_file_after_another_instance_wrote()
    {
        Journal.Armer();
        // Writes the way another instance would, so Ecrire must append after this line rather than
        // overwrite it.
        File.AppendAllText(Journal.Chemin, "une autre instance\n");
        Journal.Ecrire("test", "puis celle-ci");

        var lignes = File.ReadAllLines(Journal.Chemin);
        Assert.Equal("une autre instance", lignes[^2]);
        Assert.EndsWith("[test] puis celle-ci", lignes[^1]);
    }

    [AvaloniaFact]
    public void The_hub_opens_on_the_welcome_screen()
    {
        var hub = new MainWindow();
        hub.Show();

        Assert.IsType<Welcome2View>(hub.FindControl<ContentControl>("Host")!.Content);
        hub.Close();
    }
}
