/*
 * Loads a dashboard summary into a bindable property when the page activates. The refresh command
 * runs that same load again through the dialog service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Billing.Application;
using Billing.Desktop.Services;

namespace Billing.Desktop.ViewModels;

public sealed partial class DashboardViewModel : PageViewModel
{
    private readonly DashboardService _dashboard;
    private readonly DialogService _dialogs;

    public DashboardViewModel(DashboardService dashboard, DialogService dialogs)
    {
        _dashboard = dashboard;
        _dialogs = dialogs;
    }

    [ObservableProperty] private DashboardSummary? summary;

    public override async Task ActivateAsync()
    {
        IsBusy = true;
        // IsBusy is reset in finally, so a failed load still clears the busy state before the
        // exception reaches the caller.
        try { Summary = await _dashboard.GetAsync(); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task RefreshAsync() => _dialogs.RunAsync(ActivateAsync);
}
