using System.IO;
using Metla.Core;
using Xunit;

namespace Metla.Tests;

public class DuplicatesTests
{
    [Fact]
    public void Find_groups_equal_content_oldest_first_and_skips_lookalikes()
    {
        var root = Path.Combine(Path.GetTempPath(), "metla-dups-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "b"));
        var same = new byte[200 * 1024];
        same[150_000] = 7;                       // differs from "other" only in the middle
        var other = new byte[200 * 1024];
        string p1 = Path.Combine(root, "photo.jpg"), p2 = Path.Combine(root, "b", "copy.jpg");
        File.WriteAllBytes(p1, same);
        File.WriteAllBytes(p2, same);
        File.WriteAllBytes(Path.Combine(root, "other.jpg"), other);
        File.WriteAllBytes(Path.Combine(root, "empty1"), []);
        File.WriteAllBytes(Path.Combine(root, "empty2"), []);
        File.SetLastWriteTime(p2, DateTime.Now.AddDays(-3));
        try
        {
            var groups = Duplicates.Find(root, 1, null, CancellationToken.None);
            var g = Assert.Single(groups);
            Assert.Equal(new[] { p2, p1 }, g.Select(f => f.Path));
        }
        finally { Directory.Delete(root, true); }
    }
}
