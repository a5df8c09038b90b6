/*
 * Finds groups of identical files under a root folder in three narrowing passes. A stack-based
 * walk buckets files at or above a minimum size by byte length, and only lengths shared by two or
 * more files are hashed: first with a cheap MD5 of head and tail, then, above 128 KiB, with a full
 * SHA-256 to confirm. Build turns the groups into DupFile rows ranked by wasted space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Metla.Core;

internal static class Duplicates
{
    /// <summary>
    /// Entries are lowercased and stripped of a trailing backslash so they line up with the
    /// lowercased directory path checked against them during the walk.
    /// </summary>
    private static readonly string[] Skip = new[]
    {
        Dirs.Windows, Dirs.ProgramFiles, Dirs.ProgramFilesX86, Dirs.ProgramData, Dirs.Local, Dirs.Roaming,
        Dirs.J(Dirs.User, "AppData"), Dirs.J(Dirs.User, "Saved Games"), Dirs.J(Dirs.User, ".minecraft"),
        Dirs.J(Dirs.Documents, "My Games"),
    }.Select(p => p.TrimEnd('\\').ToLowerInvariant()).ToArray();

    private static readonly HashSet<string> SkipNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "$recycle.bin", "system volume information", "node_modules", ".git", "steamapps",
    };

    public static List<List<DupFile>> Find(string root, long minSize, IProgress<string>? progress, CancellationToken ct)
    {
        var bySize = new Dictionary<long, List<FileInfo>>();
        var stack = new Stack<DirectoryInfo>();
        stack.Push(new DirectoryInfo(root));
        long scanned = 0;
        var last = DateTime.UtcNow;

        while (stack.Count > 0)
        {
            if (ct.IsCancellationRequested) return new();
            var dir = stack.Pop();
            List<FileSystemInfo> entries;
            // Folders that cannot be listed, for example because access is denied, throw here and
            // are skipped without stopping the scan.
            try { entries = dir.EnumerateFileSystemInfos("*", Walk.Shallow).ToList(); }
            catch { continue; }
            foreach (var info in entries)
            {
                if (info is DirectoryInfo sub)
                {
                    // A folder is pruned together with its whole subtree, so nothing below a
                    // skipped path or name is ever visited.
                    if (!Safety.Under(sub.FullName.ToLowerInvariant(), Skip) && !SkipNames.Contains(sub.Name))
                        stack.Push(sub);
                }
                else if (info is FileInfo f && f.Length >= minSize)
                {
                    if (!bySize.TryGetValue(f.Length, out var list)) bySize[f.Length] = list = new();
                    list.Add(f);
                    scanned++;
                }
            }
            // Both phases share one timestamp, so progress is reported at most once every 150 ms
            // however fast entries are processed.
            if ((DateTime.UtcNow - last).TotalMilliseconds > 150)
            {
                last = DateTime.UtcNow;
                progress?.Report($"Файлов: {Fmt.Count(scanned)}  {dir.FullName}");
            }
        }

        var candidates = bySize.Where(kv => kv.Value.Count > 1).OrderByDescending(kv => kv.Key).ToList();
        var content = candidates.Sum(kv => kv.Value.Count);
        long done = 0;
        var result = new List<List<FileInfo>>();

        foreach (var (size, files) in candidates)
        {
            var byHash = new Dictionary<string, List<FileInfo>>();
            foreach (var f in files)
            {
                // Cancelling here returns the groups confirmed so far, whereas cancelling during
                // the walk returns none.
                if (ct.IsCancellationRequested) return Build(result);
                done++;
                if ((DateTime.UtcNow - last).TotalMilliseconds > 150)
                {
                    last = DateTime.UtcNow;
                    progress?.Report($"Сравнение содержимого: {Fmt.Count(done)} / {Fmt.Count(content)}");
                }
                var h = Hash(f.FullName, partial: true);
                // Files that cannot be opened or read hash to null and drop out of comparison.
                if (h is null) continue;
                if (!byHash.TryGetValue(h, out var list)) byHash[h] = list = new();
                list.Add(f);
            }
            foreach (var group in byHash.Values.Where(v => v.Count > 1))
            {
                // Up to 128 KiB the head and tail reads together cover the whole file, so the
                // partial hash is already a full-content hash; a 200 KiB file leaves its middle 72
                // KiB unread and needs the SHA-256 pass.
                if (size <= 128 * 1024) { result.Add(group); continue; }
                // точно: полная хэш
                var byFull = new Dictionary<string, List<FileInfo>>();
                foreach (var f in group)
                {
                    if (ct.IsCancellationRequested) return Build(result);
                    var h = Hash(f.FullName, partial: false);
                    if (h is null) continue;
                    if (!byFull.TryGetValue(h, out var list)) byFull[h] = list = new();
                    list.Add(f);
                }
                result.AddRange(byFull.Values.Where(v => v.Count > 1));
            }
        }
        return Build(result);
    }

    private static List<List<DupFile>> Build(List<List<FileInfo>> groups)
    {
        var final = new List<List<DupFile>>();
        int gi = 0;
        // Groups are ranked by wasted bytes, size times extra copies: three 10 MB copies waste 20
        // MB and rank above two 15 MB copies.
        foreach (var g in groups.OrderByDescending(g => g[0].Length * (g.Count - 1)))
        {
            var files = g.OrderBy(f => f.LastWriteTime).ToList();
            gi++;
            var wasted = files[0].Length * (files.Count - 1);
            var title = $"{files[0].Name}  —  {files.Count} шт. по {Fmt.Size(files[0].Length)}, лишнее: {Fmt.Size(wasted)}";
            final.Add(files.Select(f => new DupFile
            {
                Path = f.FullName, Size = f.Length, Modified = f.LastWriteTime, Group = gi, GroupTitle = title,
            }).ToList());
        }
        return final;
    }

    private static string? Hash(string path, bool partial)
    {
        try
        {
            // Sharing ReadWrite and Delete lets files that other programs hold open still be
            // hashed.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
            if (!partial)
                return Convert.ToHexString(SHA256.HashData(fs));
            // начало + конец: дёшево и почти без коллизий
            var head = new byte[64 * 1024];
            using var md5 = MD5.Create();
            int n = fs.Read(head, 0, head.Length);
            md5.TransformBlock(head, 0, n, null, 0);
            if (fs.Length > head.Length)
            {
                // After a full head read, seeking back by the smaller of 64 KiB and the unread
                // remainder keeps the tail from overlapping the head: a 100 KiB file reads its
                // last 36 KiB, starting where the head stopped.
                fs.Seek(-Math.Min(head.Length, fs.Length - n), SeekOrigin.End);
                n = fs.Read(head, 0, head.Length);
            }
            else n = 0;
            // Files of 64 KiB or less have no tail, so the final block is empty.
            md5.TransformFinalBlock(head, 0, n);
            return Convert.ToHexString(md5.Hash!);
        }
        catch { return null; }
    }
}
