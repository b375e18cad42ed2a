using System.Globalization;
using System.Resources;

namespace Billing.Desktop.Localization;

/// <summary>
/// Runtime string localization + the UI culture switch.
///
/// Strings live in the shared <c>Billing.Desktop.Resources.Strings</c> string table
/// (en / hi) and are looked up here at run time — so the UI can flip between
/// English and Hindi without a restart. Every localized string in the codebase
/// goes through this class; never write the literal Hindi/English text inline.
/// </summary>
public static class Tr
{
    private static readonly ResourceManager Resources =
        new ResourceManager(
            "Billing.Desktop.Resources.Strings",
            typeof(Tr).Assembly);

    /// <summary>The culture the UI is currently rendering in.</summary>
    public static CultureInfo UiCulture => _uiCulture;

    private static CultureInfo _uiCulture = CultureInfo.GetCultureInfo("en");

    /// <summary>Looks up a localized string by key, falling back to the bracketed key.</summary>
    public static string Get(string key)
        => Resources.GetString(key, _uiCulture) ?? $"[{key}]";

    /// <summary>Looks up a localized format string and applies it to <paramref name="args"/>.</summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>
    /// Switches the whole UI (including number / date formatting) to <paramref name="language"/>.
    /// Pass null or empty to follow the Windows UI language, restricted to en / hi.
    /// </summary>
    public static void Apply(string? language)
    {
        string code;
        if (!string.IsNullOrEmpty(language))
        {
            code = language;
        }
        else
        {
            // Follow Windows when no preference is stored; clamp to the two
            // supported languages so the app never silently shows a third locale.
            code = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == "hi"
                ? "hi"
                : "en";
        }

        var culture = CultureInfo.GetCultureInfo(code);
        var india = CultureInfo.GetCultureInfo("en-IN");
        _uiCulture = culture;

        // The UI language (string lookups) follows the user's choice, but number
        // and currency formatting stays Indian — rupee, lakh separators, Windows
        // short-date — for BOTH languages, per the client's requirement.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = india;
        CultureInfo.CurrentCulture = india;
    }

    /// <summary>Languages shown in the settings dropdown.</summary>
    public static IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new(null, "Windows default"),
        new("en", "English"),
        new("hi", "हिन्दी (Hindi)"),
    ];
}

public sealed record LanguageOption(string? Code, string Name);
