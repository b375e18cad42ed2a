/*
 * Backs the settings page. On activation it loads the business profile and app settings, mirrors
 * the logo, default format and language into selectable properties, and lists installed printers
 * off the UI thread. Saving writes those selections back into the loaded objects, persists both,
 * reloads the page and refreshes the main view model's business name. Other commands pick or clear
 * a logo, choose a backup folder, run a backup and open the data folder. Failures in the async
 * commands are reported through the dialog service.
 */
using System.IO;
using Billing.Application;
using Billing.Desktop.Localization;
using Billing.Desktop.Services;
using Billing.Domain;
using Billing.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Billing.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly SettingsService _settings;
    private readonly Application.IBackupService _backup;
    private readonly AppPaths _paths;
    private readonly DialogService _dialogs;
    /// <summary>
    /// Lazy delays resolving the main view model until a save first needs it.
    /// </summary>
    private readonly Lazy<MainViewModel> _main;

    public SettingsViewModel(
        SettingsService settings, Application.IBackupService backup, AppPaths paths,
        DialogService dialogs, Lazy<MainViewModel> main)
    {
        _settings = settings;
        _backup = backup;
        _paths = paths;
        _dialogs = dialogs;
        _main = main;
    }

    public static IReadOnlyList<IndianState> States => Gst.States;
    public IReadOnlyList<FormatOption> Formats => FormatOption.All;
    public IReadOnlyList<LanguageOption> Languages => Tr.Languages;

    /// <summary>
    /// Bindings edit these loaded objects in place, and each activation replaces them with fresh
    /// copies from storage.
    /// </summary>
    [ObservableProperty] private BusinessProfile _profile = new();
    [ObservableProperty] private AppSettings _appSettings = new();
    [ObservableProperty] private FormatOption _selectedFormat;
    [ObservableProperty] private LanguageOption _selectedLanguage;
    [ObservableProperty] private byte[]? _logo;
    [ObservableProperty] private IReadOnlyList<string> _printers = [];

    public string DataFolder => _paths.Root;

    public override async Task ActivateAsync()
    {
        Profile = await _settings.GetProfileAsync();
        AppSettings = await _settings.GetSettingsAsync();
        Logo = Profile.Logo;
        // First throws if no format option matches the saved default, whereas an unknown language
        // falls back to the first listed one.
        SelectedFormat = Formats.First(f => f.Format == AppSettings.DefaultInvoiceFormat);
        SelectedLanguage = Languages.FirstOrDefault(l => l.Code == AppSettings.UiLanguage) ?? Languages[0];
        // Printer enumeration runs on a thread-pool thread so the page does not wait on the print
        // server.
        Printers = await Task.Run(InvoicePrinter.InstalledPrinters);
    }

    [RelayCommand]
    private Task SaveAsync() => _dialogs.RunAsync(async () =>
    {
        // Compared before UiLanguage is overwritten below, so the restart message appears only
        // when the language actually changed.
        var languageChanged = SelectedLanguage?.Code != AppSettings.UiLanguage;
        Profile.Logo = Logo;
        // With no selection the format falls back to A4, while the language is stored as null.
        AppSettings.DefaultInvoiceFormat = SelectedFormat?.Format ?? InvoiceFormat.A4;
        AppSettings.UiLanguage = SelectedLanguage?.Code;
        await _settings.SaveProfileAsync(Profile);
        await _settings.SaveSettingsAsync(AppSettings);
        // Reloads from storage so the page shows what was actually saved.
        await ActivateAsync();
        await _main.Value.RefreshBusinessNameAsync();
        _dialogs.Info(languageChanged ? Tr.Get("Settings_SavedRestart") : Tr.Get("Settings_Saved"));
    });

    [RelayCommand]
    private Task PickLogoAsync() => _dialogs.RunAsync(async () =>
    {
        var path = _dialogs.OpenFile("Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg");
        if (path is null) return;
        var bytes = await File.ReadAllBytesAsync(path);
        // Files over 1,000,000 bytes are rejected with a rule message, and the current logo stays
        // unchanged.
        if (bytes.Length > 1_000_000) throw new BusinessRuleException(Tr.Get("Settings_LogoTooLarge"));
        // Kept only in Logo until a save copies it into the profile.
        Logo = bytes;
    });

    [RelayCommand]
    private void ClearLogo() => Logo = null;

    [RelayCommand]
    private void PickBackupFolder()
    {
        // Starts at the saved backup folder, or at the backup service's default when none is set.
        var folder = _dialogs.PickFolder(AppSettings.BackupFolder ?? _backup.DefaultBackupFolder);
        if (folder is null) return;
        AppSettings.BackupFolder = folder;
        // Raised by hand because only a property inside AppSettings changed, not the reference, so
        // bindings would not refresh otherwise.
        OnPropertyChanged(nameof(AppSettings));
    }

    [RelayCommand]
    private Task BackupNowAsync() => _dialogs.RunAsync(async () =>
    {
        // A null BackupFolder is passed on unchanged to the backup service, and the path it
        // returns is shown to the user.
        var path = await _backup.BackupAsync(AppSettings.BackupFolder);
        _dialogs.Info(Tr.Format("Settings_BackupDone", path));
    });

    [RelayCommand]
    private void OpenDataFolder()
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_paths.Root) { UseShellExecute = true });
}
