/*
 * Binds a pack install panel to its own view model and relays the model's install and cancel
 * requests to outside listeners as Confirmed and Cancelled.
 */
using System;
using Avalonia.Controls;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Packs;

public partial class PackInstallView : UserControl
{
    public PackInstallViewModel Model { get; } = new();

    public event Action<PackInstallChoice>? Confirmed;
    public event Action? Cancelled;

    public PackInstallView()
    {
        InitializeComponent();
        DataContext = Model;

        // With no subscriber attached, the model's request is dropped without effect.
        Model.InstallRequested += choix => Confirmed?.Invoke(choix);
        Model.CancelRequested += () => Cancelled?.Invoke();
    }

    public void SetPlan(PackPlan plan) => Model.Load(plan);
}
