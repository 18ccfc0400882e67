using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>
/// The Russian strings answer every English key with the same {n} placeholders: a missing key
/// shows English, a placeholder mismatch throws a FormatException at run time.
/// </summary>
public sealed class StringsResxTests
{
    [Fact]
    public void Russian_HasEveryKey_WithTheSamePlaceholders()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "PelveNor.sln"))) root = root.Parent!;
        var locale = Path.Combine(root.FullName, "src", "PelveNor.Desktop", "Locale");
        var en = Read(Path.Combine(locale, "Strings.resx"));
        var ru = Read(Path.Combine(locale, "Strings.ru.resx"));

        Assert.Equal(en.Keys.Order(), ru.Keys.Order());
        foreach (var (key, value) in en)
            Assert.True(Placeholders(value).SetEquals(Placeholders(ru[key])), key);
    }

    private static Dictionary<string, string> Read(string path) =>
        XDocument.Load(path).Root!.Elements("data")
            .ToDictionary(d => (string)d.Attribute("name")!, d => (string)d.Element("value")!);

    private static HashSet<string> Placeholders(string value) =>
        Regex.Matches(value, @"\{\d+[^}]*\}").Select(m => m.Value).ToHashSet();
}
