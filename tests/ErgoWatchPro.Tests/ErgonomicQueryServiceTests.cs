/*
 * Checks that ParseIntent maps @ presets, including synonyms such as @chair and @sitting, and free
 * questions in Spanish or English to an intent. A question on no ergonomic topic falls back to
 * Summary.
 */
using ErgoWatchPro.Services;

namespace ErgoWatchPro.Tests;

public class ErgonomicQueryServiceTests
{
    /// <summary>
    /// The inputs include accented Spanish words and inverted question marks, so intent matching
    /// must handle them.
    /// </summary>
    [Theory]
    [InlineData("@posture", ErgonomicQueryIntent.Posture)]
    [InlineData("@chair", ErgonomicQueryIntent.Posture)]
    [InlineData("@break", ErgonomicQueryIntent.Break)]
    [InlineData("@sitting", ErgonomicQueryIntent.Break)]
    [InlineData("@distance", ErgonomicQueryIntent.Distance)]
    [InlineData("@summary", ErgonomicQueryIntent.Summary)]
    [InlineData("¿Estoy demasiado cerca de la pantalla?", ErgonomicQueryIntent.Distance)]
    [InlineData("¿Cuándo es mi próximo descanso?", ErgonomicQueryIntent.Break)]
    [InlineData("Is my posture bad?", ErgonomicQueryIntent.Bad)]
    [InlineData("¿Qué corrijo?", ErgonomicQueryIntent.Bad)]
    [InlineData("¿Me pesan los párpados?", ErgonomicQueryIntent.Eyes)]
    [InlineData("What is the weather like today?", ErgonomicQueryIntent.Summary)]
    public void ParseIntent_MapsPresetsAndQuestions(string question, ErgonomicQueryIntent expected)
    {
        Assert.Equal(expected, ErgonomicQueryService.ParseIntent(question));
    }
}
