/*
 * Pairs a display label with an optional invoice status.
 */
using Billing.Domain;

namespace Billing.Desktop.ViewModels;

public sealed record StatusOption(string Label, InvoiceStatus? Status);
