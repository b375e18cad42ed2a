/*
 * Spells out money amounts: Rupees drops the sign, rounds to two places and splits whole rupees
 * from paise. Words then recurses through Part with the Indian grouping.
 */
namespace Billing.Domain;

/// <summary>Amounts in words with Indian numbering (thousand, lakh, crore).</summary>
public static class AmountInWords
{
    private static readonly string[] Ones =
    [
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
        "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen",
    ];

    private static readonly string[] Tens =
        ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

    /// <summary>E.g. 1234.50 gives "Rupees One Thousand Two Hundred Thirty Four and Fifty Paise Only".</summary>
    public static string Rupees(decimal amount)
    {
        // A negative amount is spelled as its absolute value.
        var rounded = Money.Round(Math.Abs(amount), 2);
        var rupees = (long)decimal.Truncate(rounded);
        var paise = (int)((rounded - rupees) * 100);
        var words = "Rupees " + Words(rupees);
        if (paise > 0) words += " and " + Words(paise) + " Paise";
        return words + " Only";
    }

    private static string Words(long n)
    {
        if (n < 20) return Ones[n];
        if (n < 100) return Tens[n / 10] + (n % 10 > 0 ? " " + Ones[n % 10] : "");
        // For example, 1234 becomes Part(1234, 1000) = "One Thousand " + Words(234) = "One
        // Thousand Two Hundred Thirty Four".
        if (n < 1000) return Part(n, 100, "Hundred");
        if (n < 100_000) return Part(n, 1000, "Thousand");
        if (n < 10_000_000) return Part(n, 100_000, "Lakh");
        // Anything from one crore up recurses, so 10 billion reads "One Thousand Crore".
        return Part(n, 10_000_000, "Crore");
    }

    private static string Part(long n, long unit, string name) =>
        Words(n / unit) + " " + name + (n % unit > 0 ? " " + Words(n % unit) : "");
}
