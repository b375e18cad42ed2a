/*
 * Shows modal message boxes, a one-line text prompt and file and folder pickers, each parented to
 * the active window when there is one. Every picker returns the chosen text or path, or null when
 * the user cancels. RunAsync awaits a UI action behind an error guard. It shows a
 * BusinessRuleException's message as is, and logs any other exception before showing it through a
 * localized template. It returns whether the action completed.
 */
using System.Windows;
using Billing.Application;
using Billing.Desktop.Localization;
using Microsoft.Extensions.Logging;

namespace Billing.Desktop.Services;

/// <summary>Thin wrapper over the WPF message box and file pickers, with a central error guard.</summary>
public sealed class DialogService
{
    private readonly ILogger<DialogService> _logger;

    public DialogService(ILogger<DialogService> logger) => _logger = logger;

    /// <summary>
    /// Prefers the active window and falls back to the application's main window. It is null when
    /// there is no current application or neither window exists, and then dialogs open without an
    /// owner.
    /// </summary>
    private static Window? Owner => System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current?.MainWindow;

    public void Info(string message) => Show(message, MessageBoxImage.Information);
    public void Error(string message) => Show(message, MessageBoxImage.Warning);

    /// <summary>
    /// True only when the user picks Yes.
    /// </summary>
    public bool Confirm(string message)
        => (Owner is { } o ? MessageBox.Show(o, message, Tr.Get("AppName"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                          : MessageBox.Show(message, Tr.Get("AppName"), MessageBoxButton.YesNo, MessageBoxImage.Question))
           == MessageBoxResult.Yes;

    /// <summary>One-line text prompt; returns null when cancelled.</summary>
    public string? Prompt(string title, string label, string initial = "")
    {
        var dialog = new Views.InputDialog(title, label, initial) { Owner = Owner };
        // Only an explicit true from ShowDialog counts as accepted; false or null both yield null.
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }

    public string? SaveFile(string fileName, string filter)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = fileName, Filter = filter, AddExtension = true };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    public string? OpenFile(string filter)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    /// <summary>Folder picker (backup destination); returns null when cancelled.</summary>
    public string? PickFolder(string? initial)
    {
        // A null starting folder becomes an empty string, which leaves the start location to the
        // dialog.
        var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = initial ?? "" };
        return dialog.ShowDialog(Owner) == true ? dialog.FolderName : null;
    }

    /// <summary>Runs a UI action, surfacing any failure as a dialog instead of crashing the app.</summary>
    public async Task<bool> RunAsync(Func<Task> action)
    {
        try
        {
            await action();
            return true;
        }
        catch (BusinessRuleException ex)
        {
            // Rule violations are expected outcomes, so their message is shown unchanged and
            // nothing is logged.
            Error(ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure is logged with its exception and shown through the UnexpectedError
            // template. Returning false lets callers tell a failed action from a completed one.
            _logger.LogError(ex, "Unhandled error in UI action");
            Error(Tr.Format("UnexpectedError", ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Uses the same owner fallback as the other dialogs and takes its caption from the localized
    /// app name.
    /// </summary>
    private static void Show(string message, MessageBoxImage icon)
    {
        if (Owner is { } owner)
            MessageBox.Show(owner, message, Tr.Get("AppName"), MessageBoxButton.OK, icon);
        else
            MessageBox.Show(message, Tr.Get("AppName"), MessageBoxButton.OK, icon);
    }
}
