using System.IO;
using Metla.Core;
using Xunit;

namespace Metla.Tests;

public class FoundationTests
{
    [Fact]
    public void Size_uses_binary_units_and_one_decimal_below_ten()
    {
        Assert.Equal("0 Б", Fmt.Size(0));
        Assert.Equal("1,5 КБ", Fmt.Size(1536));
        Assert.Equal("10 МБ", Fmt.Size(10L * 1024 * 1024));
    }

    [Fact]
    public void Plural_and_days_ago_follow_russian_number_forms()
    {
        Assert.Equal(new[] { "файл", "файла", "файлов", "файлов", "файл", "файлов" },
            new long[] { 1, 3, 5, 11, 21, 112 }.Select(n => Fmt.Plural(n, "файл", "файла", "файлов")));
        Assert.Equal("нет данных", Fmt.DaysAgo(null));
        Assert.Equal("сегодня", Fmt.DaysAgo(0));
        Assert.Equal("3 дня назад", Fmt.DaysAgo(3));
    }

    [Fact]
    public void Under_matches_the_root_and_its_children_only()
    {
        char s = Path.DirectorySeparatorChar;
        Assert.True(Safety.Under($"c:{s}x{s}temp", $"c:{s}x{s}temp"));
        Assert.True(Safety.Under($"c:{s}x{s}temp{s}a", $"c:{s}x{s}temp"));
        Assert.False(Safety.Under($"c:{s}x{s}temp2", $"c:{s}x{s}temp"));
    }

    [Fact]
    public void Cleaning_refuses_main_folders_and_documents_but_allows_temp()
    {
        Assert.False(Safety.CleanAllowed("relative"));
        Assert.False(Safety.CleanAllowed(Path.GetPathRoot(Path.GetTempPath())!));
        Assert.False(Safety.CleanAllowed(Dirs.User));
        Assert.False(Safety.CleanAllowed(Path.Combine(Dirs.Documents, "report")));
        Assert.True(Safety.IsProtected(Dirs.Documents));
        var temp = Path.Combine(Dirs.Temp, "metla-cache");
        Assert.True(Safety.CleanAllowed(temp));
        Assert.False(Safety.IsProtected(temp));
    }
}
