using Metla.Core;
using Xunit;

namespace Metla.Tests;

public class ProgramsTests
{
    [Fact]
    public void SplitCommand_separates_program_and_arguments()
    {
        Assert.Equal(((string?)@"C:\Program Files\App\unins000.exe", (string?)"/SILENT"),
            Programs.SplitCommand(@" ""C:\Program Files\App\unins000.exe"" /SILENT "));
        Assert.Equal(((string?)@"C:\Program Files\App\uninstall.exe", (string?)"--remove"),
            Programs.SplitCommand(@"C:\Program Files\App\uninstall.exe --remove"));
        Assert.Equal(((string?)"MsiExec", (string?)"/X{1234}"), Programs.SplitCommand("MsiExec /X{1234}"));
        Assert.Equal(((string?)"cleanup", (string?)""), Programs.SplitCommand("cleanup"));
    }

    [Fact]
    public void Last_run_age_gives_days_and_level()
    {
        InstalledProgram Used(int? daysAgo) => new() { Name = "p", Folder = "", FolderKey = "", LastUsed = daysAgo is { } d ? DateTime.Now.AddDays(-d - 0.5) : null };
        Assert.Equal(new int?[] { 0, 100, null }, new[] { Used(0), Used(100), Used(null) }.Select(p => p.Days));
        Assert.Equal(new[] { "ok", "mid", "old", "none" }, new[] { Used(89), Used(90), Used(180), Used(null) }.Select(p => p.Level));
        Assert.Equal(0, Used(-5).Days);
    }
}
