using System.IO;
using Metla.Core;
using Xunit;

namespace Metla.Tests;

public class ProtectionTests
{
    static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "metla-prot-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void Quarantine_moves_a_file_away_and_restores_or_deletes_it()
    {
        var dir = NewFolder();
        try
        {
            var file = Path.Combine(dir, "tool.exe");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            var put = Quarantine.Put(file, "test", false);
            Assert.False(File.Exists(file));
            var e = Assert.Single(Quarantine.List(), q => q.Id == put.Id);
            Assert.Equal((file, "test", 3L), (e.Original, e.Reason, e.Size));

            Quarantine.Restore(e);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
            Assert.DoesNotContain(Quarantine.List(), q => q.Id == put.Id);

            var again = Quarantine.Put(file, "test", true);
            File.WriteAllText(file, "new file in the old place");
            Assert.Throws<IOException>(() => Quarantine.Restore(again));
            Quarantine.Delete(again);
            Assert.DoesNotContain(Quarantine.List(), q => q.Id == again.Id);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Risky_names_are_programs_and_scripts_but_not_shortcuts()
    {
        Assert.True(Protection.IsRiskyName("invoice.pdf.exe"));
        Assert.False(Protection.IsRiskyName("Word.lnk"));
        Assert.False(Protection.IsRiskyName("notes.txt"));
    }

    [Fact]
    public void ResolveCommand_finds_the_program_behind_quotes_and_cmd()
    {
        var dir = NewFolder();
        try
        {
            var exe = Path.Combine(dir, "agent.exe");
            File.WriteAllBytes(exe, new byte[] { 0 });
            Assert.Equal(exe, Protection.ResolveCommand($"\"{exe}\" --silent"));
            Assert.Equal(exe, Protection.ResolveCommand($"cmd.exe /c \"{exe}\""));
        }
        finally { Directory.Delete(dir, true); }
    }
}
