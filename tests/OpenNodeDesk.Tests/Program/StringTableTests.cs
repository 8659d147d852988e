/*
 * Checks that both localization tables hold every string key the program reads, by scanning the
 * program's source text rather than running it. SourceDir finds the source folder from the test
 * output folder. KeysRead collects the keys that C# and XAML read directly, then adds the keys
 * that three known source files build at run time. Table pulls LocalizationManager's private
 * static dictionaries by reflection, and the first test requires every collected key in each of
 * them. The second test pins what the manager answers for unknown keys and for short argument
 * lists.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using OpenNodeDesk.Services;
using Xunit;

namespace OpenNodeDesk.Tests.Program;

public sealed class StringTableTests
{
    /// <summary>
    /// Climbs parent folders from the test output folder until one holds OpenNodeDesk.sln. Reaching
    /// the file-system root leaves dir null, and the assertion then fails the test with a clear
    /// message rather than a null dereference.
    /// </summary>
    private static string SourceDir()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "OpenNodeDesk.sln")))
            dir = dir.Parent;
        Assert.NotNull(dir);
        return Path.Combine(dir.FullName, "OpenNodeDesk", "src");
    }

    // Interpolated literals such as $"Settings_ProtectionIdle{minutes}" are built keys, added below.
    private static IEnumerable<string> Literals(string text) =>
        Regex.Matches(text, "\"([^\"]*)\"").Select(m => m.Groups[1].Value).Where(k => k.Length > 0 && !k.Contains('{'));

    /// <summary>
    /// Yields group 1 of every match, so each pattern passed here must put the wanted text in its
    /// first capture group.
    /// </summary>
    private static IEnumerable<string> Captures(string text, string pattern, RegexOptions options = RegexOptions.None) =>
        Regex.Matches(text, pattern, options).Select(m => m.Groups[1].Value);

    /// <summary>Every string key the program's code and XAML read, including the keys it builds.</summary>
    private static SortedSet<string> KeysRead(string src)
    {
        // Ordinal comparison keeps keys exact and sorted by code point, so the failure message
        // lists missing keys in a stable order.
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        // Every file under src is read, but only .cs and .xaml files contribute keys.
        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories))
        {
            var text = File.ReadAllText(file);
            if (file.EndsWith(".cs", StringComparison.Ordinal))
            {
                // Matches both the L10n shorthand and the full LocalizationManager.Instance
                // accessor.
                const string l10n = @"(?:L10n|LocalizationManager\.Instance)";
                // The whole bracket, so both keys of a conditional such as L10n[c ? "A" : "B"] count.
                keys.UnionWith(Captures(text, l10n + @"\[([^\]\n]*)\]").SelectMany(Literals));
                // A Format or GetString call counts only when its first argument is a plain string
                // literal without a brace, so interpolated first arguments are not taken here.
                keys.UnionWith(Captures(text, l10n + @"\.(?:Format|GetString)\(\s*""([^""{]+)"""));
                // Constants whose names begin with Res hold keys used indirectly; for example,
                // const string ResTitle = "X" adds X.
                keys.UnionWith(Captures(text, @"const\s+string\s+Res\w*\s*=\s*""([^""]+)"""));
            }
            else if (file.EndsWith(".xaml", StringComparison.Ordinal))
            {
                // String keys hold an underscore; brush and style keys do not.
                keys.UnionWith(Captures(text, @"\{DynamicResource\s+(\w+)\s*\}").Where(k => k.Contains('_')));
                // Indexer bindings of the form {Binding [Key]} are all taken, with no underscore
                // filter.
                keys.UnionWith(Captures(text, @"\{Binding\s+\[(\w+)\]"));
            }
        }

        // Built keys: "Col_" + each asset-list column, the idle-minute choices, and the help sections' key pairs.
        string Read(string path) => File.ReadAllText(Path.Combine(src, path));
        // Single requires exactly one AssetListColumnKeys initializer, so renaming or duplicating
        // it fails the test here. The literals between its braces become keys with the Col_
        // prefix, so a column "IpPort" gives Col_IpPort.
        var columns = Captures(Read("MainWindow.xaml.cs"), @"AssetListColumnKeys\s*=\s*\{([^}]*)\}").Single();
        keys.UnionWith(Literals(columns).Select(c => "Col_" + c));
        // Every number in the minutes array becomes a key, so an array {5, 60} would give
        // Settings_ProtectionIdle5 and Settings_ProtectionIdle60.
        var minutes = Captures(Read("Controls/SettingsView.xaml.cs"), @"foreach\s*\(var minutes in new\[\]\s*\{([^}]*)\}").Single();
        keys.UnionWith(Regex.Matches(minutes, @"\d+").Select(m => "Settings_ProtectionIdle" + m.Value));
        // Singleline lets the lazy .*? span lines and stop at the first "];". Every literal inside
        // the Sections collection expression counts as a key.
        var sections = Captures(Read("Controls/HelpManualView.xaml.cs"), @"Sections\s*=\s*\[(.*?)\];", RegexOptions.Singleline).Single();
        keys.UnionWith(Literals(sections));
        return keys;
    }

    /// <summary>
    /// Reads a private static field by name. A renamed field or a changed type surfaces as an
    /// exception from the null-forgiving access or the cast, not as a passing test.
    /// </summary>
    private static Dictionary<string, string> Table(string field) =>
        (Dictionary<string, string>)typeof(LocalizationManager)
            .GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [Fact]
    public void ChineseAndEnglishTablesHoldEveryKeyTheProgramReads()
    {
        var keys = KeysRead(SourceDir());

        // Two built keys are asserted first, so a source pattern that silently stopped matching
        // cannot let a short key set pass.
        Assert.Contains("Col_IpPort", keys);
        Assert.Contains("Settings_ProtectionIdle60", keys);
        foreach (var field in new[] { "_zhStrings", "_enStrings" })
        {
            var missing = keys.Where(k => !Table(field).ContainsKey(k)).ToList();
            // The message names every missing key and gives the counts, so one run shows the whole
            // gap for that table.
            Assert.True(missing.Count == 0, $"{field} lacks {missing.Count} of {keys.Count} keys: {string.Join(", ", missing)}");
        }
    }

    [Fact]
    public void UnknownKeyAndMismatchedFormat_AnswerWithTheBareText()
    {
        var l10n = LocalizationManager.Instance;

        // An unknown key answers with the key itself. Format with fewer arguments than
        // placeholders returns the format text unchanged instead of throwing, while a full
        // argument list is formatted normally.
        Assert.Equal("No_Such_Key", l10n["No_Such_Key"]);
        Assert.Equal("No_Such_{0}_{1}", l10n.Format("No_Such_{0}_{1}", "x"));
        Assert.Equal("No_Such_x_y", l10n.Format("No_Such_{0}_{1}", "x", "y"));
    }
}
