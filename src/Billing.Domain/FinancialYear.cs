namespace Billing.Domain;

/// <summary>The Indian financial year runs from 1 April to 31 March.</summary>
public static class FinancialYear
{
    /// <summary>The year a local date falls in, e.g. "2026-27" for any day from 1 April 2026 to 31 March 2027.</summary>
    public static string For(DateTime localDate)
    {
        var start = localDate.Month >= 4 ? localDate.Year : localDate.Year - 1;
        return $"{start}-{(start + 1) % 100:00}";
    }
}
