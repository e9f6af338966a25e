/*
 * Checks the L10n string tables through reflection on their private static fields, and checks byte
 * formatting. Every translated key must exist in English and use the same set of numbered
 * placeholders. Unknown languages fall back to English, and Format.Bytes uses decimal units.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace TorvaBex.Launcher.Tests;

public class LauncherTextTests
{
    private static Dictionary<string, string> Table(string name) =>
        (Dictionary<string, string>)typeof(L10n).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    private static string[] Placeholders(string text) =>
        Regex.Matches(text, @"\{\d+\}").Select(match => match.Value).Distinct().Order().ToArray();

    [Theory]
    [InlineData("Vi")]
    [InlineData("Ja")]
    [InlineData("Zh")]
    public void TranslationsUseTheEnglishPlaceholders(string table)
    {
        var english = Table("En");
        foreach (var (key, text) in Table(table))
        {
            Assert.True(english.ContainsKey(key), key);
            Assert.Equal(Placeholders(english[key]), Placeholders(text));
        }
    }

    [Fact]
    public void AnUnknownLanguageFallsBackToEnglish()
    {
        var l10n = new L10n { Language = "fr" };

        Assert.Equal("en", l10n.Language);
        Assert.Equal("Paused", l10n["state.paused"]);
    }

    [Theory]
    [InlineData(1_500_000_000, "1.5 GB")]
    [InlineData(2_400_000, "2 MB")]
    [InlineData(500, "1 KB")]
    [InlineData(0, "0 KB")]
    [InlineData(-5, "0 KB")]
    public void BytesUseDecimalUnits(long value, string expected)
    {
        // Worked: 2,400,000 bytes rounds to 2 MB, 500 bytes shows as 1 KB, and zero or negative
        // sizes show as 0 KB.
        Assert.Equal(expected, Format.Bytes(value));
    }
}
