/*
 * Checks that every text the program sends to Loc has a translation. UsedKeys walks the solution's
 * src folder and pulls keys out of C# with regular expressions for Loc calls and the other
 * constructors that carry keys, and out of XAML loc:T markup. The first test demands a complete
 * row in the embedded Loc.tsv for each key. The second switches languages through SettingsService
 * and watches displayed names and the Loc.Changed event.
 */
using System.Text.RegularExpressions;
using DocTrace.Application;
using DocTrace.Domain;

namespace DocTrace.Tests;

public class LocTests
{
    /// <summary>
    /// Matches a C# string literal on one line and captures its content, escapes included. For
    /// "a\"b", group 1 is a\"b, which Regex.Unescape turns into a"b.
    /// </summary>
    private const string Lit = "\"((?:[^\"\\\\\\n]|\\\\.)*)\"";

    /// <summary>Every Hungarian key that code or XAML hands to Loc, directly or through NavItem, Option, the help topics, the planned methods and the factory profile names.</summary>
    private static IEnumerable<string> UsedKeys()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "DocTrace.sln"))) root = Path.GetDirectoryName(root)!;
        string[] patterns =
        [
            @"Loc\.(?:T|F)\(\s*" + Lit, @"new NavItem\(\s*" + Lit, @"new Option\([^,]+,\s*" + Lit,
            @"new PlannedMethod\(DocumentType\.\w+,\s*" + Lit, @"StrategyFamily\.\w+,\s*""[^""]*"",\s*" + Lit,
            @"\(""\w+"",\s*" + Lit + @",\s*""\\u",
        ];
        var files = Directory.GetFiles(Path.Combine(root, "src"), "*.*", SearchOption.AllDirectories)
            .Where(f => !f.Contains("/obj/") && !f.Contains("/bin/")).ToList();
        foreach (var file in files.Where(f => f.EndsWith(".cs")))
        {
            var text = File.ReadAllText(file);
            // The FactoryNames pattern matches a whole initializer, so every literal inside it is
            // taken. For the other patterns, the match itself carries the key in group 1.
            foreach (var p in patterns.Append(@"FactoryNames = \{[^}]*\}"))
                foreach (Match m in Regex.Matches(text, p))
                    foreach (var k in p.StartsWith("Factory") ? Regex.Matches(m.Value, Lit).ToArray() : [m])
                        yield return Regex.Unescape(k.Groups[1].Value);
        }
        foreach (var file in files.Where(f => f.EndsWith(".xaml")))
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"\{loc:T\s+(?:Key=)?(?:'([^']*)'|([^}]*))\}"))
                yield return System.Net.WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value.Trim());
    }

    [Fact]
    public void EveryUsedKeyHasARowForEveryLanguage()
    {
        using var reader = new StreamReader(typeof(Loc).Assembly.GetManifestResourceStream("DocTrace.Domain.Loc.tsv")!);
        // Skips the header line and keeps only rows with a non-empty cell for every language.
        // Keys' \n and \t are unescaped to match the code literals, and a duplicate key would make
        // ToDictionary throw.
        var rows = reader.ReadToEnd().Split('\n').Skip(1).Select(l => l.Split('\t'))
            .Where(c => c.Length == Loc.Languages.Count && c.All(t => t.Length > 0))
            .ToDictionary(c => c[0].Replace("\\n", "\n").Replace("\\t", "\t"));
        // Keys with no letter, and "OK", need no row.
        var missing = UsedKeys().Distinct().Where(k => !rows.ContainsKey(k) && k.Any(char.IsLetter) && k != "OK").ToList();
        Assert.Empty(missing);
    }

    [Fact]
    public void SwitchingLanguageChangesThePagesText()
    {
        var svc = new DocTraceServices(TestFiles.TempDir());
        int changes = 0;
        Action count = () => changes++;
        // Loc is static, so the handler and the language outlive the test. The finally unhooks the
        // handler and restores Hungarian.
        Loc.Changed += count;
        try
        {
            // The stored language is applied at start; an override wins but is not stored.
            svc.Settings.Set(SettingsService.UiLanguage, "de");
            Assert.Equal("de", svc.Settings.ApplyUiLanguage());
            var german = svc.Profiles.GetAll(DocumentType.Word).Select(p => p.DisplayName).ToList();
            // The override is applied but the stored setting stays "de". The two switches account
            // for the 2 Changed events.
            Assert.Equal("fr", svc.Settings.ApplyUiLanguage("fr"));
            Assert.Equal("de", svc.Settings.Get(SettingsService.UiLanguage));
            Assert.NotEqual(german, svc.Profiles.GetAll(DocumentType.Word).Select(p => p.DisplayName).ToList());
            Assert.NotEqual("Pontos fájlegyezés", DetectionService.ResultText(DetectionResult.ExactFileMatch));
            Assert.Equal(2, changes);
        }
        finally { Loc.Changed -= count; Loc.SetLanguage("hu"); }
    }
}
