using CommunityToolkit.Mvvm.ComponentModel;

namespace Billing.Desktop.ViewModels;

/// <summary>
/// Base for page-hosted view models. The MainViewModel resolves the page through the
/// service provider every time its tab is selected and then activates it.
/// </summary>
public abstract partial class PageViewModel : ObservableObject
{
    [ObservableProperty] private bool isBusy;

    /// <summary>Activation logic; called on each navigation.</summary>
    public virtual Task ActivateAsync() => Task.CompletedTask;
}
