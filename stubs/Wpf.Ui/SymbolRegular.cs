// Stand-in for WPF-UI (Wpf.Ui), which is not served: only the icon names the desktop's navigation uses.
namespace Wpf.Ui.Controls;

public enum SymbolRegular
{
    Home24,
    Receipt24,
    DocumentTable24,
    Box24,
    People24,
    Settings24,
}
