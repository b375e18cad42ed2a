using System.Text.RegularExpressions;

namespace Billing.Domain;

public sealed record IndianState(string Code, string Name);

/// <summary>GST state codes, GSTIN checks and the intra/inter-state rule.</summary>
public static partial class Gst
{
    public static IReadOnlyList<IndianState> States { get; } =
    [
        new("01", "Jammu and Kashmir"), new("02", "Himachal Pradesh"), new("03", "Punjab"),
        new("04", "Chandigarh"), new("05", "Uttarakhand"), new("06", "Haryana"), new("07", "Delhi"),
        new("08", "Rajasthan"), new("09", "Uttar Pradesh"), new("10", "Bihar"), new("11", "Sikkim"),
        new("12", "Arunachal Pradesh"), new("13", "Nagaland"), new("14", "Manipur"), new("15", "Mizoram"),
        new("16", "Tripura"), new("17", "Meghalaya"), new("18", "Assam"), new("19", "West Bengal"),
        new("20", "Jharkhand"), new("21", "Odisha"), new("22", "Chhattisgarh"), new("23", "Madhya Pradesh"),
        new("24", "Gujarat"), new("26", "Dadra and Nagar Haveli and Daman and Diu"), new("27", "Maharashtra"),
        new("29", "Karnataka"), new("30", "Goa"), new("31", "Lakshadweep"), new("32", "Kerala"),
        new("33", "Tamil Nadu"), new("34", "Puducherry"), new("35", "Andaman and Nicobar Islands"),
        new("36", "Telangana"), new("37", "Andhra Pradesh"), new("38", "Ladakh"), new("97", "Other Territory"),
    ];

    /// <summary>GST slabs offered in the product editor.</summary>
    public static IReadOnlyList<decimal> CommonRates { get; } = [0m, 0.25m, 3m, 5m, 12m, 18m, 28m, 40m];

    /// <summary>The state's name for a GST state code, or null when the code is unknown.</summary>
    public static string? StateName(string? code) => States.FirstOrDefault(s => s.Code == code)?.Name;

    /// <summary>
    /// 15 characters: state code, PAN (5 letters, 4 digits, 1 letter), entity number, 'Z', check
    /// character; the state code must be a known one.
    /// </summary>
    public static bool IsValidGstin(string? gstin) =>
        gstin is not null && GstinShape().IsMatch(gstin) && StateName(gstin[..2]) is not null;

    /// <summary>The state code a GSTIN starts with, or null when there is none.</summary>
    public static string? StateCodeFromGstin(string? gstin) =>
        gstin is { Length: >= 2 } && StateName(gstin[..2]) is not null ? gstin[..2] : null;

    /// <summary>
    /// A sale is inter-state (IGST) only when both states are known and differ; a customer with
    /// no state is billed as a local sale.
    /// </summary>
    public static bool IsInterState(string? businessStateCode, string? customerStateCode) =>
        !string.IsNullOrWhiteSpace(businessStateCode) && !string.IsNullOrWhiteSpace(customerStateCode)
        && businessStateCode != customerStateCode;

    [GeneratedRegex("^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z]Z[0-9A-Z]$")]
    private static partial Regex GstinShape();
}
