/*
 * Walks folder trees without following junctions and without stopping on folders it can't read.
 * Shallow lists one folder and skips reparse points; ShallowAll lists everything, leaving the
 * caller to decide about junctions.
 */
using System.IO;

namespace Metla.Core;

public static class Walk
{
    public static readonly EnumerationOptions Shallow = new()
        { IgnoreInaccessible = true, RecurseSubdirectories = false, AttributesToSkip = FileAttributes.ReparsePoint };

    public static readonly EnumerationOptions ShallowAll = new()
        { IgnoreInaccessible = true, RecurseSubdirectories = false, AttributesToSkip = 0 };

    /// <summary>Все файлы под корнем; корень-файл отдаёт сам себя.</summary>
    public static IEnumerable<FileInfo> Files(string root, CancellationToken ct = default)
    {
        if (File.Exists(root)) { yield return new FileInfo(root); yield break; }
        if (!Directory.Exists(root)) yield break;
        var stack = new Stack<DirectoryInfo>();
        stack.Push(new DirectoryInfo(root));
        while (stack.Count > 0 && !ct.IsCancellationRequested)
        {
            List<FileSystemInfo> entries;
            try { entries = stack.Pop().EnumerateFileSystemInfos("*", Shallow).ToList(); }
            catch { continue; }
            foreach (var e in entries)
                if (e is DirectoryInfo d) stack.Push(d);
                else if (e is FileInfo f) yield return f;
        }
    }

    /// <summary>Когда файл последний раз создавали или меняли.</summary>
    public static DateTime Touched(FileInfo f) => f.LastWriteTime > f.CreationTime ? f.LastWriteTime : f.CreationTime;

    /// <summary>Размер файлов под путём, без папок из skip.</summary>
    public static long Size(string path, IEnumerable<string>? skip = null)
    {
        var skipSet = new HashSet<string>((skip ?? []).Select(s => s.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        long total = 0;
        var stack = new Stack<DirectoryInfo>();
        stack.Push(new DirectoryInfo(path));
        while (stack.Count > 0)
        {
            List<FileSystemInfo> entries;
            try { entries = stack.Pop().EnumerateFileSystemInfos("*", Shallow).ToList(); }
            catch { continue; }
            foreach (var e in entries)
                if (e is DirectoryInfo d) { if (!skipSet.Contains(d.FullName)) stack.Push(d); }
                else if (e is FileInfo f) { try { total += f.Length; } catch { } }
        }
        return total;
    }

    /// <summary>Удаляет пустые подпапки, не менявшиеся дольше age; сам корень остаётся.</summary>
    public static void PruneEmpty(string root, TimeSpan age)
    {
        if (!Directory.Exists(root)) return;
        List<DirectoryInfo> subs;
        try { subs = new DirectoryInfo(root).EnumerateDirectories("*", Shallow).ToList(); }
        catch { return; }
        foreach (var d in subs)
        {
            PruneEmpty(d.FullName, age);
            try
            {
                d.Refresh();
                if (DateTime.Now - d.LastWriteTime >= age && !d.EnumerateFileSystemInfos().Any()) d.Delete();
            }
            catch { }
        }
    }

    /// <summary>Удаляет файл или папку целиком, минуя корзину; снимает «только чтение».</summary>
    public static void DeleteForever(string path)
    {
        if (File.Exists(path))
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            return;
        }
        var dir = new DirectoryInfo(path);
        if ((dir.Attributes & FileAttributes.ReparsePoint) == 0)
            foreach (var e in dir.EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
                if ((e.Attributes & FileAttributes.ReadOnly) != 0) e.Attributes &= ~FileAttributes.ReadOnly;
        dir.Delete(true);
    }
}
