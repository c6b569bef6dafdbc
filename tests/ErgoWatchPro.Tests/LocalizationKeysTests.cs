/*
 * Scans the app's source for localization keys and checks that each one has non-blank Spanish and
 * English text in LocalizationService's private Texts table. SourceFolder finds src by walking up
 * from the test output. UsedKeys gathers literal keys from .cs and .xaml files, then drops the
 * names ThemeService sets as resources. The single test compares what remains with the table,
 * which it reads by reflection.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using ErgoWatchPro.Services;

namespace ErgoWatchPro.Tests;

public sealed class LocalizationKeysTests
{
    /// <summary>
    /// Matches a quoted identifier-like string, so T(cond ? "A" : "B") yields both A and B; strings
    /// with spaces or a leading digit are never taken as keys.
    /// </summary>
    private static readonly Regex Literal = new("\"([A-Za-z][A-Za-z0-9_]*)\"");

    private static string SourceFolder()
    {
        // Climbs parent folders until one holds src/ErgoWatchPro.csproj; passing the root without
        // a match ends the loop and throws.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "src", "ErgoWatchPro.csproj")))
                return Path.Combine(dir.FullName, "src");
        throw new DirectoryNotFoundException("No folder above the test output holds src/ErgoWatchPro.csproj.");
    }

    /// <summary>Keys passed as literals (also both arms of a ?:) to T, SetResourceReference and DynamicResource.</summary>
    private static SortedSet<string> UsedKeys()
    {
        var src = SourceFolder();
        var files = Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml"))
            .Where(f => !Path.GetRelativePath(src, f).Split(Path.DirectorySeparatorChar).Any(p => p is "bin" or "obj"));
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            var text = File.ReadAllText(file);
            // Only one alternative matches per hit, leaving the other group empty, so joining both
            // groups gives that call's argument text; T's arguments are captured only when they
            // contain no parentheses.
            foreach (Match call in Regex.Matches(text, @"\bT\(([^()]*)\)|SetResourceReference\(([^;]*)\)\s*;"))
                foreach (Match key in Literal.Matches(call.Groups[1].Value + call.Groups[2].Value))
                    keys.Add(key.Groups[1].Value);
            foreach (Match m in Regex.Matches(text, @"\{DynamicResource\s+([A-Za-z0-9_]+)\s*\}"))
                keys.Add(m.Groups[1].Value);
        }
        // Names ThemeService registers through Set(resources, "...") are theme resources rather
        // than texts, so they leave the key set.
        var theme = File.ReadAllText(Path.Combine(src, "Services", "ThemeService.cs"));
        foreach (Match m in Regex.Matches(theme, "Set\\(resources,\\s*\"([A-Za-z0-9_]+)\""))
            keys.Remove(m.Groups[1].Value);
        return keys;
    }

    [Fact]
    public void EveryUsedKey_HasSpanishAndEnglishText()
    {
        var keys = UsedKeys();
        // The floor catches a scan that silently finds almost nothing and would pass trivially.
        Assert.True(keys.Count > 250, $"only {keys.Count} keys found: is the scan broken?");
        // T falls back to the other language, so both texts are read from the table itself.
        var texts = (Dictionary<string, (string Es, string En)>)typeof(LocalizationService)
            .GetField("Texts", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // A key fails when it is absent from the table or when either language's text is null or
        // whitespace.
        var missing = keys.Where(k => !texts.TryGetValue(k, out var t) || string.IsNullOrWhiteSpace(t.Es) || string.IsNullOrWhiteSpace(t.En));
        Assert.Empty(missing);
    }
}
