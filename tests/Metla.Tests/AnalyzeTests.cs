using System.IO;
using Metla.Core;
using Xunit;

namespace Metla.Tests;

public class AnalyzeTests
{
    [Fact]
    public void Run_totals_folders_types_and_largest_files()
    {
        var root = Path.Combine(Path.GetTempPath(), "metla-test-" + Guid.NewGuid().ToString("N"));
        void Put(string rel, int bytes)
        {
            var f = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            File.WriteAllBytes(f, new byte[bytes]);
        }
        Put("r.txt", 10);
        Put(Path.Combine("a", "x.txt"), 100);
        Put(Path.Combine("a", "y.txt"), 50);
        Put(Path.Combine("a", "deep", "z.log"), 300);
        Put(Path.Combine("b", "w.bin"), 1000);
        Directory.CreateDirectory(Path.Combine(root, "empty"));
        try
        {
            var res = DiskAnalyzer.Run(root, new Progress<(long Count, string Path)>(), CancellationToken.None);

            Assert.Equal((1460L, 5L, 5L), (res.Root.Size, res.Root.Files, res.FileCount));
            Assert.Equal(new[] { ("b", 1000L, 1L), ("a", 450L, 3L), ("empty", 0L, 0L) },
                res.Root.Children.Select(c => (c.Name, c.Size, c.Files)));
            Assert.Equal((300L, 1L), (res.Root.Children[1].Children[0].Size, res.Root.Children[1].Children[0].Files));
            Assert.Equal(new[] { (".bin", 1000L, 1L), (".log", 300L, 1L), (".txt", 160L, 3L) }, res.Types);
            Assert.Equal(new[] { 1000L, 300L, 100L, 50L, 10L }, res.Biggest.Select(b => b.bytes));
            Assert.Equal(Path.Combine(root, "b", "w.bin"), res.Biggest[0].path);
            Assert.Equal(new[] { Path.Combine(root, "empty") }, res.EmptyDirs);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void A_stopped_run_lists_no_unread_folder_as_empty()
    {
        var root = Path.Combine(Path.GetTempPath(), "metla-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        File.WriteAllBytes(Path.Combine(root, "r.txt"), new byte[1]);
        try
        {
            // The first progress report, which stops the walk, comes only after 120 ms, so the
            // tree grows until a walk lasts that long.
            for (var n = 0; n < 400_000;)
            {
                for (var end = n + 5000; n < end; n++)
                {
                    Directory.CreateDirectory(Path.Combine(root, "d" + n));
                    File.WriteAllBytes(Path.Combine(root, "d" + n, "f"), new byte[1]);
                }
                using var cts = new CancellationTokenSource();
                var res = DiskAnalyzer.Run(root, new StopOnReport(cts), cts.Token);
                if (!res.Stopped) continue;
                Assert.All(res.EmptyDirs, d => Assert.Empty(Directory.EnumerateFileSystemEntries(d)));
                return;
            }
            Assert.Fail("the walk never stopped");
        }
        finally { Directory.Delete(root, true); }
    }

    sealed class StopOnReport(CancellationTokenSource cts) : IProgress<(long Count, string Path)>
    {
        public void Report((long Count, string Path) value) => cts.Cancel();
    }
}
