/*
 * Pairs each invoice format with a translated label. All lists the four formats in a fixed order.
 */
using Billing.Desktop.Localization;
using Billing.Domain;

namespace Billing.Desktop.ViewModels;

public sealed record FormatOption(string Label, InvoiceFormat Format)
{
    /// <summary>
    /// Labels are looked up once, when this static list is first built.
    /// </summary>
    public static IReadOnlyList<FormatOption> All { get; } =
    [
        new FormatOption(Tr.Get("Format_A4"), InvoiceFormat.A4),
        new FormatOption(Tr.Get("Format_A5"), InvoiceFormat.A5),
        new FormatOption(Tr.Get("Format_80mm"), InvoiceFormat.Thermal80mm),
        new FormatOption(Tr.Get("Format_58mm"), InvoiceFormat.Thermal58mm)
    ];
}
