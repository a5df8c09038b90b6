using System.IO;
using System.Text.RegularExpressions;
using Metla.Core;
using Xunit;

namespace Metla.Tests;

public class CleanerTests
{
    [Fact]
    public void Process_measures_then_removes_files_under_a_planned_root()
    {
        var root = Path.Combine(Path.GetTempPath(), "metla-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        File.WriteAllBytes(Path.Combine(root, "a.tmp"), new byte[100]);
        File.WriteAllBytes(Path.Combine(root, "sub", "b.tmp"), new byte[50]);
        try
        {
            var item = new CleanItem { Id = "test", Paths = new[] { root }, MinAgeHours = 0 };
            // A protected folder in a later category is never planned, so nothing under it is counted.
            var home = new CleanItem { Id = "home", Paths = new[] { Dirs.User }, MinAgeHours = 0 };
            Cleaner.Plan(new[] { item, home });
            Assert.Empty(home.Roots);
            Assert.Equal(0, Cleaner.Process(home, false, CancellationToken.None).Files);

            var dry = Cleaner.Process(item, false, CancellationToken.None);
            Assert.Equal((150L, 2), (dry.Found, dry.Files));
            Assert.True(File.Exists(Path.Combine(root, "a.tmp")));

            var run = Cleaner.Process(item, true, CancellationToken.None);
            Assert.Equal(150, run.Removed);
            Assert.Empty(Directory.EnumerateFileSystemEntries(root));
            Assert.True(Directory.Exists(root));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Cleanup_history_is_logged_and_read_back_newest_first()
    {
        Cleaner.LogCleanup(2048, new[] { ("Кэш", 2048L), ("Пусто", 0L) });
        var last = Cleaner.History()[0];
        Assert.Equal(2048, last.Bytes);
        Assert.Equal("Кэш: 2,0 КБ", last.Details);
        Assert.Equal(2048, Cleaner.LastCleanup()?.Bytes);
    }

    [Fact]
    public void Each_preset_button_of_the_page_selects_what_its_rule_picks()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "Pages", "CleanPage.xaml"))) dir = dir.Parent!;
        var xaml = File.ReadAllText(Path.Combine(dir.FullName, "src", "Pages", "CleanPage.xaml"));
        var tags = Regex.Matches(xaml, "Tag=\"(\\w+)\" Click=\"Preset_Click\"").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(4, tags.Length);

        // Sample ids: on by default (utemp, wupd, chrome, electron) or not (recycle, telegram, unity).
        var rules = new Dictionary<string, Func<CleanItem, bool>>
        {
            ["quick"] = c => c.Id is "utemp" or "chrome" or "electron",
            ["normal"] = c => c.Id is not ("recycle" or "telegram" or "unity"),
            ["deep"] = c => c.Id is not ("recycle" or "telegram"),
            ["none"] = c => false,
        };
        foreach (var tag in tags)
        {
            var items = Cleaner.Categories();
            Cleaner.ApplyPreset(items, tag);
            foreach (var c in items.Where(c => c.Id is "utemp" or "wupd" or "chrome" or "electron" or "recycle" or "telegram" or "unity"))
                Assert.True(rules[tag](c) == c.On, $"{tag}: {c.Id}");
        }
    }
}
