/*
 * Switches the app's colour scheme at run time by replacing brush entries in the application-wide
 * resource dictionary. A requested name is first normalized to the exact casing of one of the
 * known themes, with Purple as the fallback. That name then selects an eleven-colour palette,
 * whose hex strings are turned into solid brushes under fixed resource keys. Some keys reuse a
 * palette colour, so the palette never needs more than eleven values. Apply reads
 * Application.Current, so it needs a running WPF application.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ErgoWatchPro.Services;

public static class ThemeService
{
    /// <summary>
    /// Palette has a case for every name here except Purple, which is served by its default arm.
    /// </summary>
    public static readonly string[] KnownThemes = { "Purple", "Blue", "Green", "Slate", "Amber", "Dark", "HighContrast" };

    private sealed record ThemePalette(
        string Window,
        string Surface,
        string SurfaceAlt,
        string TextPrimary,
        string TextSecondary,
        string Border,
        string Accent,
        string AccentSoft,
        string Good,
        string Warning,
        string Danger);

    /// <summary>
    /// For example, "dark" returns "Dark", while null, "" or "Teal" return "Purple". The null check
    /// keeps Contains from being handed null, and First recovers the canonical casing.
    /// </summary>
    public static string Normalize(string theme) =>
        KnownThemes.Contains(theme ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            ? KnownThemes.First(x => string.Equals(x, theme, StringComparison.OrdinalIgnoreCase))
            : "Purple";

    public static void Apply(string theme)
    {
        // Normalizing first matters because Palette's switch and the HighContrast check below
        // compare case-sensitively.
        var normalized = Normalize(theme);
        var p = Palette(normalized);
        var resources = Application.Current.Resources;
        Set(resources, "WindowBackgroundBrush", p.Window);
        Set(resources, "SurfaceBrush", p.Surface);
        Set(resources, "SurfaceAltBrush", p.SurfaceAlt);
        Set(resources, "TextPrimaryBrush", p.TextPrimary);
        Set(resources, "TextSecondaryBrush", p.TextSecondary);
        Set(resources, "BorderBrush", p.Border);
        Set(resources, "AccentBrush", p.Accent);
        // Text on accent-coloured surfaces is black only for HighContrast and white for every
        // other theme.
        Set(resources, "OnAccentBrush", normalized == "HighContrast" ? "#000000" : "#FFFFFF");
        Set(resources, "AccentSoftBrush", p.AccentSoft);
        // The card and scroll-bar brushes reuse palette entries instead of having their own
        // colours.
        Set(resources, "CardBrush", p.Surface);
        Set(resources, "GoodBrush", p.Good);
        Set(resources, "WarningBrush", p.Warning);
        Set(resources, "DangerBrush", p.Danger);
        Set(resources, "ScrollTrackBrush", p.SurfaceAlt);
        Set(resources, "ScrollThumbBrush", p.Border);
        Set(resources, "ScrollThumbHoverBrush", p.Accent);
    }

    private static void Set(ResourceDictionary resources, string key, string hex)
    {
        // A new brush is stored under the key each time rather than the old one being changed.
        // Only the dictionary entry changes, so elements that captured the previous brush keep it
        // unless they look the key up again.
        if (ColorConverter.ConvertFromString(hex) is Color color)
            resources[key] = new SolidColorBrush(color);
    }

    /// <summary>
    /// Each positional argument follows the record's parameter order: Window through Danger.
    /// </summary>
    private static ThemePalette Palette(string name) => name switch
    {
        "Blue" => new("#F1F5F9", "#FFFFFF", "#F7FAFC", "#1E293B", "#64748B", "#CBD5E1", "#2563EB", "#E8F0FF", "#2E965A", "#D18A23", "#C8464A"),
        "Green" => new("#F1F7F4", "#FFFFFF", "#F7FBF9", "#20312A", "#63756C", "#CCDCD3", "#16845B", "#E5F4ED", "#16845B", "#C88720", "#C94B50"),
        "Slate" => new("#EEF2F5", "#FFFFFF", "#F6F8FA", "#202A33", "#66717B", "#CDD5DC", "#546E7A", "#E7EDF0", "#2E965A", "#C88720", "#C94B50"),
        "Amber" => new("#F8F4EC", "#FFFFFF", "#FBF8F2", "#312A22", "#776B5E", "#DDD4C8", "#C47818", "#F8EAD4", "#2E965A", "#C47818", "#C8464A"),
        "Dark" => new("#17171D", "#24242C", "#2D2D37", "#F4F3F8", "#B7B3C2", "#42414D", "#9B87F5", "#383347", "#58B87B", "#E0A13A", "#E46B70"),
        "HighContrast" => new("#000000", "#080808", "#111111", "#FFFFFF", "#F2F2F2", "#FFFFFF", "#FFD400", "#302A00", "#45E078", "#FFD400", "#FF5252"),
        _ => new("#F2F1F6", "#FFFFFF", "#F8F7FB", "#24232A", "#716E79", "#D8D5E1", "#6E56CF", "#F0EDFB", "#2E965A", "#D68C24", "#C8464A")
    };
}
