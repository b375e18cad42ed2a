using System.Windows.Markup;

namespace Billing.Desktop.Localization;

/// <summary>A localized label in XAML: <c>{loc:Tr Nav_Dashboard}</c>. Looked up once, when the view loads.</summary>
public sealed class TrExtension(string key) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => Tr.Get(key);
}
