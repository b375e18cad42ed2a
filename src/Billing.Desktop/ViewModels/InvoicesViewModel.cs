/*
 * Lists invoices filtered by date range, search text and status, along with a summary of totals,
 * and acts on the selected row. Activation, Search, and the Today and This Month shortcuts all end
 * in LoadAsync; the shortcuts first set the dates. Selection changes re-evaluate which commands
 * are enabled. Preview builds a new preview view model from the factory, loads it, and shows it in
 * a modal window. Receiving a payment and cancelling an invoice both prompt the user, call the
 * invoice service, and then reload so the grid and summary reflect the change.
 */
using System.Collections.ObjectModel;
using Billing.Application;
using Billing.Desktop.Localization;
using Billing.Desktop.Services;
using Billing.Desktop.Views;
using Billing.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Billing.Desktop.ViewModels;

public sealed partial class InvoicesViewModel : PageViewModel
{
    private readonly InvoiceService _invoices;
    private readonly InvoicePrinter _printer;
    private readonly DialogService _dialogs;
    private readonly Func<InvoicePreviewViewModel> _previewFactory;

    public ObservableCollection<Invoice> Invoices { get; } = [];
    public IReadOnlyList<StatusOption> StatusOptions { get; }

    [ObservableProperty] private DateTime _fromDate;
    [ObservableProperty] private DateTime _toDate;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private StatusOption _selectedStatus;

    /// <summary>
    /// Changing the selection re-queries CanExecute for the four listed commands, which are guarded
    /// by HasSelection, CanCollect and CanCancel.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviewCommand), nameof(PrintCommand), nameof(ReceivePaymentCommand), nameof(CancelInvoiceCommand))]
    private Invoice? _selectedInvoice;

    [ObservableProperty] private string _summary = "";

    public InvoicesViewModel(InvoiceService invoices, InvoicePrinter printer, DialogService dialogs,
        Func<InvoicePreviewViewModel> previewFactory)
    {
        _invoices = invoices;
        _printer = printer;
        _dialogs = dialogs;
        _previewFactory = previewFactory;

        // The first entry carries a null status and is selected by default below.
        StatusOptions =
        [
            new StatusOption(Tr.Get("Status_All"), null),
            new StatusOption(Tr.Get("Status_Paid"), InvoiceStatus.Paid),
            new StatusOption(Tr.Get("Status_PartiallyPaid"), InvoiceStatus.PartiallyPaid),
            new StatusOption(Tr.Get("Status_Unpaid"), InvoiceStatus.Unpaid),
            new StatusOption(Tr.Get("Status_Cancelled"), InvoiceStatus.Cancelled)
        ];
        SelectedStatus = StatusOptions[0];
        FromDate = DateTime.Today;
        ToDate = DateTime.Today;
    }

    /// <summary>
    /// Calls LoadAsync directly instead of going through the dialog service wrapper that Search
    /// uses.
    /// </summary>
    public override Task ActivateAsync() => LoadAsync();

    [RelayCommand]
    private Task SearchAsync() => _dialogs.RunAsync(LoadAsync);

    [RelayCommand]
    private Task ShowTodayAsync() => SetRangeAsync(DateTime.Today, DateTime.Today);

    [RelayCommand]
    private Task ShowThisMonthAsync()
    {
        var now = DateTime.Today;
        // Runs from the 1st of the current month to today; on the 17th this covers days 1 through
        // 17.
        return SetRangeAsync(new DateTime(now.Year, now.Month, 1), now);
    }

    private Task SetRangeAsync(DateTime from, DateTime to)
    {
        FromDate = from;
        ToDate = to;
        return SearchAsync();
    }

    /// <summary>Reloads the grid; preserves the selection based on ID.</summary>
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The Id is read before the rows are replaced so the same invoice can be reselected by
            // Id afterwards. If it is not among the new rows, or nothing was selected, the
            // selection becomes null.
            var selectedId = SelectedInvoice?.Id;
            // Fetches at most 2000 rows, and the summary covers only those rows.
            var rows = await _invoices.SearchAsync(
                new InvoiceFilter(FromDate, ToDate, SearchText, SelectedStatus.Status), take: 2000);

            Invoices.Clear();
            foreach (var row in rows) Invoices.Add(row);

            SelectedInvoice = Invoices.FirstOrDefault(i => i.Id == selectedId);

            // Cancelled invoices are left out of the count and both sums. For example, an invoice
            // with total 100 and balance 40 plus a cancelled one of 50 gives a count of 1, a total
            // of 100 and a balance of 40.
            var active = rows.Where(i => i.Status != InvoiceStatus.Cancelled).ToList();
            Summary = Tr.Format("Invoices_Summary", active.Count, active.Sum(i => i.GrandTotal),
                active.Sum(i => i.Balance));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool HasSelection => SelectedInvoice is not null;
    /// <summary>
    /// Payment is enabled only when the balance is above zero.
    /// </summary>
    private bool CanCollect => SelectedInvoice is { Balance: > 0 };
    private bool CanCancel => SelectedInvoice is { Status: not InvoiceStatus.Cancelled };

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task PreviewAsync() => _dialogs.RunAsync(async () =>
    {
        var vm = _previewFactory();
        // The null-forgiving operator relies on the HasSelection guard on this command.
        await vm.LoadAsync(SelectedInvoice!.Id);
        new InvoicePreviewWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        }.ShowDialog();
    });

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task PrintAsync() => _dialogs.RunAsync(() => _printer.PrintAsync(SelectedInvoice!.Id));

    [RelayCommand(CanExecute = nameof(CanCollect))]
    private Task ReceivePaymentAsync() => _dialogs.RunAsync(async () =>
    {
        var invoice = SelectedInvoice!;
        var input = _dialogs.Prompt(Tr.Get("Invoices_ReceivePayment"),
            Tr.Format("Invoices_ReceivePaymentPrompt", invoice.Number, invoice.Balance),
            invoice.Balance.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        if (input is null) return;
        if (!decimal.TryParse(input, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var amount))
            throw new BusinessRuleException(Tr.Get("InvalidNumber"));
        // The payment is always recorded as cash.
        await _invoices.AddPaymentAsync(invoice.Id, amount, PaymentMode.Cash, null);
        await LoadAsync();
    });

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private Task CancelInvoiceAsync() => _dialogs.RunAsync(async () =>
    {
        var invoice = SelectedInvoice!;
        var reason = _dialogs.Prompt(Tr.Get("Invoices_Cancel"), Tr.Format("Invoices_CancelPrompt", invoice.Number));
        // A null reply stops here; any other text, even an empty one, is passed on to CancelAsync.
        if (reason is null) return;
        await _invoices.CancelAsync(invoice.Id, reason);
        // The reload refreshes the status, the summary and the enabled commands for the same
        // invoice.
        await LoadAsync();
    });
}
