using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ErgoWatchPro.Services;

/// <summary>
/// What a question asks about; Summary is the default for anything not recognised.
/// </summary>
public enum ErgonomicQueryIntent
{
    Summary,
    Posture,
    Distance,
    Eyes,
    Break,
    Bad,
    Good
}

public static class ErgonomicQueryService
{
    /// <summary>
    /// Tags of ErgoQueryWindow's preset buttons. The chair question is answered with the posture
    /// correction and the sitting-time question with the next break.
    /// </summary>
    private static readonly Dictionary<string, ErgonomicQueryIntent> Presets = new()
    {
        ["@posture"] = ErgonomicQueryIntent.Posture,
        ["@chair"] = ErgonomicQueryIntent.Posture,
        ["@break"] = ErgonomicQueryIntent.Break,
        ["@sitting"] = ErgonomicQueryIntent.Break,
        ["@distance"] = ErgonomicQueryIntent.Distance,
        ["@summary"] = ErgonomicQueryIntent.Summary
    };

    /// <summary>
    /// Spanish and English word starts, without accents, checked in this order: the first rule with
    /// a word that starts with one of its stems wins, so "is my distance good?" asks about distance
    /// and "is my posture bad?" asks what is wrong.
    /// </summary>
    private static readonly (ErgonomicQueryIntent Intent, string[] Stems)[] Rules =
    [
        (ErgonomicQueryIntent.Eyes, ["ojo", "eye", "parpad", "blink", "vista", "vision"]),
        (ErgonomicQueryIntent.Distance, ["distanc", "cerca", "lejos", "close", "far", "pantalla", "screen", "monitor"]),
        (ErgonomicQueryIntent.Bad, ["mal", "bad", "wrong", "incorrect", "problem", "error", "fallo", "correg", "corrij", "fix"]),
        (ErgonomicQueryIntent.Good, ["bien", "good", "well", "correct", "ok"]),
        (ErgonomicQueryIntent.Break, ["descans", "pausa", "break", "rest", "levant", "stand", "sentad", "sitting", "tiempo", "long"]),
        (ErgonomicQueryIntent.Posture, ["postur", "espald", "back", "cuello", "neck", "cabez", "head", "hombro", "shoulder", "silla", "chair"])
    ];

    public static ErgonomicQueryIntent ParseIntent(string question)
    {
        var text = question.Trim().ToLowerInvariant();
        if (Presets.TryGetValue(text, out var preset))
            return preset;

        var words = Regex.Split(RemoveAccents(text), @"[^\p{L}]+");
        foreach (var (intent, stems) in Rules)
        {
            if (words.Any(word => stems.Any(stem => word.StartsWith(stem, StringComparison.Ordinal))))
                return intent;
        }

        return ErgonomicQueryIntent.Summary;
    }

    private static string RemoveAccents(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                builder.Append(c);
        }

        return builder.ToString();
    }
}
