/*
 * Tests Cfg, the settings store; ThemeManager, which shares its JSON file; MigrateDefaults, which
 * mends out-of-range settings; and that the language and colour resource dictionaries cover every
 * key the source uses. The dictionary tests find the repository's src folder by walking up from
 * the test binary and pull keys out of C# and XAML text with regular expressions. Every test here
 * writes the same settings file, so values changed for a check are set back before the test ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MeldeZa.Wpf;
using Xunit;

namespace LanvaRa.Tests
{
    // 设置、主题文件与语言/颜色字典：启动和设置窗口所依赖、又不需要 WPF 的部分。
    // 与其它测试同属 "server" 集合，因为都写同一个 ui-settings.json。
    [Collection("server")]
    public class StartTests
    {
        /// <summary>
        /// The fixture points APPDATA and XDG_CONFIG_HOME at Home, and the test expects the
        /// settings file to be written under Home/MeldeZa.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(ServerFixture.Home, "MeldeZa", "ui-settings.json");

        /// <summary>
        /// The fixture is taken only so xUnit builds it, and sets Cfg.Server, before these tests
        /// run.
        /// </summary>
        public StartTests(ServerFixture fx) { }

        [Fact]
        public void CfgValuesSurviveANewReadAndThemeFileKeepsOtherKeys()
        {
            string server = Cfg.Server;
            // Surrounding spaces are trimmed, and a null AfterDone reads back as "none".
            Cfg.Proxy = "  127.0.0.1:8888 ";
            Cfg.AutoSync = true;
            Cfg.SyncSeconds = 30;
            Cfg.AfterDone = null;
            Assert.Equal("127.0.0.1:8888", Cfg.Proxy);
            Assert.True(Cfg.AutoSync);
            Assert.Equal(30, Cfg.SyncSeconds);
            Assert.Equal("none", Cfg.AfterDone);
            // 主题与设置共用一个文件：写主题不丢设置，反之亦然
            ThemeManager.Write("theme", "dark");
            Assert.Equal("dark", ThemeManager.Read("theme"));
            Assert.Equal(server, Cfg.Server);
            // A key that is missing reads back as an empty string, not null.
            Assert.Equal("", ThemeManager.Read("no_such_key"));
            // Proxy and theme are set back so later tests start from the plain values.
            Cfg.Proxy = "";
            ThemeManager.Write("theme", "light");

            // 读不出的文件：读到空值，写入时换成只含这个键的新文件
            string saved = File.ReadAllText(SettingsFile);
            try
            {
                File.WriteAllText(SettingsFile, "{ not json");
                Assert.Equal("", ThemeManager.Read("theme"));
                // With the file unreadable, settings fall back to their defaults: the list font
                // size reads 13.
                Assert.Equal(13, Cfg.ListFontSize);
                ThemeManager.Write("theme", "dark");
                Assert.Equal("dark", ThemeManager.Read("theme"));
            }
            finally { File.WriteAllText(SettingsFile, saved); }
        }

        [Fact]
        public void MigrateDefaultsMendsOutOfRangeValuesAndKeepsGoodOnes()
        {
            Cfg.Connections = 0; Cfg.ConcurrentDownloads = 9; Cfg.ConcurrentUploads = 3;
            Cfg.UploadChunkMB = 128; Cfg.SyncSeconds = 1; Cfg.TileSize = 5; Cfg.FolderStyle = -1;
            Cfg.ListFontSize = 20; Cfg.DownloadLimitKB = -5; Cfg.UploadLimitKB = 512;
            Cfg.DownloadDir = Path.Combine(ServerFixture.Home, "gone");
            Cfg.MigrateDefaults();
            // Traced value by value: Connections 0 becomes 4, downloads 9 become 2, uploads 3
            // stay, chunk 128 MB becomes 16, sync 1 s becomes 5, tile 5 becomes 1, folder style -1
            // becomes 0, font 20 becomes 13, download limit -5 becomes 0, and upload limit 512
            // stays.
            Assert.Equal(new[] { 4, 2, 3, 16, 5, 1, 0, 13, 0, 512 }, new[] { Cfg.Connections, Cfg.ConcurrentDownloads,
                Cfg.ConcurrentUploads, Cfg.UploadChunkMB, Cfg.SyncSeconds, Cfg.TileSize, Cfg.FolderStyle,
                Cfg.ListFontSize, Cfg.DownloadLimitKB, Cfg.UploadLimitKB });
            // A download folder that does not exist is cleared to an empty string.
            Assert.Equal("", Cfg.DownloadDir);

            // An existing folder, a 60-second sync and an upload limit of 0 are all in range and
            // must be kept as they are.
            Cfg.DownloadDir = ServerFixture.Home;
            Cfg.SyncSeconds = 60; Cfg.UploadLimitKB = 0;
            Cfg.MigrateDefaults();
            Assert.Equal(ServerFixture.Home, Cfg.DownloadDir);
            Assert.Equal(60, Cfg.SyncSeconds);
        }

        /// <summary>
        /// Walks up parent directories from the test binary until one holds src/LanvaRa.csproj.
        /// </summary>
        private static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "LanvaRa.csproj"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// Maps each top-level resource's x:Key to its text; ToDictionary throws on a repeated key,
        /// so a duplicate x:Key fails the test.
        /// </summary>
        private static Dictionary<string, string> Dictionary(string file)
        {
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            return XDocument.Load(file).Root.Elements().ToDictionary(e => (string)e.Attribute(x + "Key"), e => e.Value);
        }

        /// <summary>
        /// Returns the distinct placeholder numbers in a format string, sorted: "{0} of {1}, {0}"
        /// gives 0 and 1.
        /// </summary>
        private static IEnumerable<string> Indices(string format)
        {
            return Regex.Matches(format, @"\{(\d+)").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().OrderBy(s => s);
        }

        [Fact]
        public void EveryLangKeyIsTranslatedWithItsFormatItems()
        {
            string src = Path.Combine(RepoRoot(), "src");
            // All .cs files under src, subfolders included, are searched as one text.
            string code = string.Join("\n", Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));
            // 第一个参数里的字符串字面量都是键（含 AboutDialog 的 L(...) 与 TB.List/TB.Grid 三元式）
            var keys = Regex.Matches(code, @"(?:\bLang\.T|(?<![\w.])L)\(([^,;]*),").Cast<Match>()
                .SelectMany(m => Regex.Matches(m.Groups[1].Value, "\"([^\"]+)\"").Cast<Match>().Select(k => k.Groups[1].Value))
                .Distinct().ToList();
            // These two keys come from the ternary and L(...) forms, so both must be found for the
            // pattern to be trusted.
            Assert.Contains("TB.Grid", keys);
            Assert.Contains("About.AllReady", keys);
            // Calls whose first two arguments are both string literals give a key and its default
            // text; the second group lets escaped quotes through.
            var fallbacks = Regex.Matches(code, @"(?:\bLang\.T|(?<![\w.])L)\(\s*""([^""]+)""\s*,\s*""((?:[^""\\]|\\.)*)""").Cast<Match>();
            foreach (var lang in new[] { "en-US", "zh-TW" })
            {
                var d = Dictionary(Path.Combine(src, "Lang." + lang + ".xaml"));
                // Any key that is missing or has blank text is reported as the language plus the
                // key.
                Assert.Empty(keys.Where(k => !d.ContainsKey(k) || d[k].Trim().Length == 0).Select(k => lang + " " + k));
                // The default text and each translation must use the same placeholders: "{0}
                // files" against "{0} in {1}" fails.
                Assert.Empty(fallbacks.Where(m => d.ContainsKey(m.Groups[1].Value) && !Indices(m.Groups[2].Value).SequenceEqual(Indices(d[m.Groups[1].Value])))
                    .Select(m => lang + " " + m.Groups[1].Value));
            }
        }

        [Fact]
        public void BothColourDictionariesHoldEveryKeyTheCodeFinds()
        {
            string src = Path.Combine(RepoRoot(), "src");
            var light = Dictionary(Path.Combine(src, "Colors.Light.xaml"));
            var dark = Dictionary(Path.Combine(src, "Colors.Dark.xaml"));
            // Light and dark must define exactly the same keys, so checking against light alone
            // covers both.
            Assert.Equal(light.Keys.OrderBy(k => k), dark.Keys.OrderBy(k => k));
            // Only top-level .cs files are searched here, unlike the language test.
            string code = string.Join("\n", Directory.GetFiles(src, "*.cs").Select(File.ReadAllText));
            // Quoted words in FindResource and SetResourceReference arguments count as keys,
            // except one directly followed by "?", such as the "dark" in mode == "dark" ? "A" :
            // "B".
            var used = Regex.Matches(code, @"(?:FindResource|SetResourceReference)\(([^;]*?)\);").Cast<Match>()
                .SelectMany(m => Regex.Matches(m.Groups[1].Value, "\"(\\w+)\"(?!\\s*\\?)").Cast<Match>().Select(k => k.Groups[1].Value)).ToList();
            // 窗口自己的 XAML 里定义的键（如磁贴尺寸）不在颜色字典里
            var own = new HashSet<string>();
            // Window XAML files only; the colour and language dictionaries themselves are skipped.
            foreach (var f in Directory.GetFiles(src, "*.xaml").Where(f => !Path.GetFileName(f).StartsWith("Colors.") && !Path.GetFileName(f).StartsWith("Lang.")))
            {
                string xaml = File.ReadAllText(f);
                // Every {DynamicResource X} and {StaticResource X} in a window's XAML counts as a
                // used key.
                used.AddRange(Regex.Matches(xaml, @"\{(?:Dynamic|Static)Resource (\w+)\}").Cast<Match>().Select(m => m.Groups[1].Value));
                own.UnionWith(Regex.Matches(xaml, "x:Key=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value));
            }
            // A known key must be found, so the patterns are shown to work.
            Assert.Contains("TransferTabActive", used);
            // Each used key must come from the colour dictionaries or from a window's own XAML.
            Assert.Empty(used.Distinct().Where(k => !light.ContainsKey(k) && !own.Contains(k)));
        }
    }
}
