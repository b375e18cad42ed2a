/*
 * Registers a fixed list of font files from the system font folder with QuestPDF, at most once per
 * process, and skips any file that is not on the machine. EnsureRegistered forces the lazy step.
 */
using System;
using System.IO;
using QuestPDF.Drawing;

namespace Billing.Infrastructure.Documents;

/// <summary>
/// Registers the operating-system fonts QuestPDF uses.
/// </summary>
internal static class FontSetup
{
    public static readonly string[] Families = ["Segoe UI", "Nirmala UI"];

    private static readonly string[] Files =
        ["segoeui.ttf", "segoeuib.ttf", "seguisb.ttf", "Nirmala.ttc", "Nirmala.ttf", "NirmalaB.ttf", "NirmalaS.ttf"];

    private static readonly Lazy<bool> Registered = new(() =>
    {
        string dir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        foreach (string file in Files)
        {
            string path = Path.Combine(dir, file);
            if (File.Exists(path))
            {
                using var stream = File.OpenRead(path);
                FontManager.RegisterFontFromStream(stream);
            }
        }

        // This is set even when no file was found, so layouts naming these families render instead
        // of throwing.
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;

        return true;
    });

    public static void EnsureRegistered() => _ = Registered.Value;
}
