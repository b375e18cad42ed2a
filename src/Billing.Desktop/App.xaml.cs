using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using Billing.Application;
using Billing.Desktop.Localization;
using Billing.Desktop.Services;
using Billing.Desktop.ViewModels;
using Billing.Desktop.Views;
using Billing.Infrastructure.Documents;
using Billing.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Billing.Desktop;

/// <summary>Start-up: builds the services, creates the database, applies the saved language and shows the main window.</summary>
public partial class App : System.Windows.Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Typing "1." into a box bound with UpdateSourceTrigger=PropertyChanged must not snap back to "1".
        FrameworkCompatibilityPreferences.KeepTextBoxDisplaySynchronizedWithTextProperty = false;

        var services = new ServiceCollection();
        services.AddApplication();
        services.AddPersistence(new AppPaths());
        services.AddSingleton<IInvoiceDocumentService, InvoiceDocumentService>();
        services.AddLogging(logging => logging.AddDebug());
        services.AddSingleton<DialogService>();
        services.AddSingleton<InvoicePrinter>();

        // Pages are singletons, so the bill in progress survives a page switch.
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<PosViewModel>();
        services.AddSingleton<InvoicesViewModel>();
        services.AddSingleton<ProductsViewModel>();
        services.AddSingleton<CustomersViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton(sp => new Lazy<MainViewModel>(sp.GetRequiredService<MainViewModel>));
        services.AddTransient<InvoicePreviewViewModel>();
        services.AddSingleton<Func<InvoicePreviewViewModel>>(sp => sp.GetRequiredService<InvoicePreviewViewModel>);
        var provider = services.BuildServiceProvider();

        using (var db = provider.GetRequiredService<IAppDbContextFactory>().Create())
        {
            db.Database.EnsureCreated();
        }

        var settings = await provider.GetRequiredService<SettingsService>().GetSettingsAsync();
        Tr.Apply(settings.UiLanguage);
        // Bindings format numbers and dates in the culture Tr chose, not in WPF's en-US default.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

        var main = provider.GetRequiredService<MainViewModel>();
        MainWindow = new MainWindow { DataContext = main };
        MainWindow.Show();
        await main.InitializeAsync();
    }
}
