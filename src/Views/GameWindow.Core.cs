using System;
using Avalonia.Controls;
using Avalonia.Threading;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views.Chrome;
using Dallenex.Windows.Views.Sheets;

namespace Dallenex.Windows.Views;

public partial class GameWindow
{
    public GameWindow(string pgn, string title, string? sourcePath, bool liveGame, PartieDeConteneur? origine, int? plyDOuverture)
    {
        InitializeComponent();
        _pgn = pgn;
        _fallbackTitle = title;
        _liveGame = liveGame;
        SourcePath = sourcePath;
        OrigineConteneur = origine;
        PlyDOuverture = plyDOuverture;
        Title = title;
        _edition = new MenuEdition(Chrome.Menu, this);
        RestaurerTaille();
        Resized += SurRedimensionnement;
        Closed += SurFermeture;
        Chrome.Menu.CommandInvoked += SurCommandeDeMenu;
        KeyDown += Chrome.Menu.LancerGeste;
        PropertyChanged += (_, e) => { if (e.Property == WindowStateProperty) AjusterMargeRacine(WindowState); };
        ToastCenter.Published += OnToast;
        Status.BatchTapped += () => MainWindow.Instance?.RouteMenuFromGameWindow(new MenuCommandEventArgs(MenuCommand.AnalysisQueue));
        MainWindow.RefreshMenuState(Chrome.Menu, true);
        AttacherLicence();
        ShowSession();
    }

    /// <summary>Titre de la fenêtre : « Blancs – Noirs », sinon le titre donné.</summary>
    public void UpdateTitle(string white, string black, string? title)
    {
        static bool Connu(string? s) => s is { Length: > 0 } and not "?";
        Title = Connu(white) || Connu(black)
            ? (Connu(white) ? white : "?") + " – " + (Connu(black) ? black : "?")
            : title ?? _fallbackTitle;
    }

    /// <summary>Un réglage de retour visuel a changé : l'échiquier se redessine.</summary>
    public void RefreshFeedback() => _session?.RefreshFeedback();

    /// <summary>La capsule de la file d'analyse suit la file, une seule fois par fenêtre.</summary>
    public void AttachBatchCapsule()
    {
        if (_capsuleAttachee) return;
        _capsuleAttachee = true;
        var q = BatchAnalysisQueue.Shared;
        void Maj() => Dispatcher.UIThread.Post(() => Status.SetBatch(q.IsRunning, q.DoneCount, q.Total, q.CurrentName,
            BatchProgressSheet.OverallProgress(q.DoneCount, q.Total, q.IsRunning, q.CurrentProgress)));
        q.Changed += Maj;
        Closed += (_, _) => q.Changed -= Maj;
        Maj();
    }
}
