/*
 * Walks a folder tree from a root with an explicit stack, creating a DirNode per folder and
 * tallying file sizes, counts and per-extension totals in one pass. Files are also fed into
 * bounded TopN collectors (largest overall, temp, big logs, old installers under a downloads
 * folder, big videos, old big files), and junk folders are flagged by name. After the walk, sizes
 * and file counts are rolled up through the flat node list in reverse order. Children are then
 * sorted by size, and empty folders and findings are derived.
 */
using System.IO;

namespace Metla.Core;

public sealed class DirNode {
    public string Name = "", Path = "";
    /// <summary>
    /// Own and Files start as this folder's direct bytes and entries; after Run's roll-up, Size and
    /// Files cover the whole subtree.
    /// </summary>
    public long Size, Own, Files;
    public DirNode? Parent;
    public List<DirNode> Children = [];
    /// <summary>
    /// Copied from the parent when the node is created, so each flag covers a whole subtree.
    /// </summary>
    public bool Protected, InJunk, InDownloads;
}

/// <summary>
/// Total sums every matched item, while Items may hold only the largest ones a TopN kept, so Total
/// can exceed the sum of Items.
/// </summary>
public sealed record Finding(string Title, string Hint, List<(long bytes, string path)> Items, long Total);

public sealed class AnalysisResult {
    public DirNode Root = new();
    public long FileCount;
    public TimeSpan Elapsed;
    public List<(long bytes, string path)> Biggest = [];
    public List<(string ext, long bytes, long count)> Types = [];
    public List<Finding> Findings = [];
    public List<(long bytes, string path)> OldFiles = [];
    public List<string> EmptyDirs = [];
    public Dictionary<string, DirNode> JunkNodes = new(StringComparer.OrdinalIgnoreCase);   // путь папки-мусора → узел
    /// <summary>
    /// Set on cancellation; the result then holds the partial scan, with sizes still rolled up.
    /// </summary>
    public bool Stopped;
}

/// <summary>Несколько крупнейших элементов без полной сортировки.</summary>
internal sealed class TopN {
    readonly int _n;
    /// <summary>
    /// Min-heap keyed by size: the head is the smallest kept item and the first to be evicted.
    /// </summary>
    readonly PriorityQueue<string, long> _q = new();
    /// <summary>
    /// Sum of every size passed to Add, including items that were not kept.
    /// </summary>
    public long Total;
    public TopN(int n) { _n = n; }
    public void Add(long size, string item) {
        Total += size;
        if (_q.Count < _n) { _q.Enqueue(item, size); return; }
        // A new size must be strictly larger than the smallest kept one, so ties are dropped; with
        // n=2, adding 5, 3, 7 keeps 5 and 3, then 7 replaces 3, and Total becomes 15.
        if (_q.TryPeek(out _, out var min) && size > min) _q.EnqueueDequeue(item, size);
    }
    public List<(long, string)> Sorted() {
        // Dequeues from a copy, so the collector stays intact; the ascending dequeue order is
        // reversed to put the largest first.
        var q = new PriorityQueue<string, long>(_q.UnorderedItems);
        var list = new List<(long, string)>();
        while (q.TryDequeue(out var first, out var prio)) list.Add((prio, first));
        list.Reverse();
        return list;
    }
}

internal static class DiskAnalyzer {
    /// <summary>
    /// Keys are matched against the lowercased folder name, and Title also groups the resulting
    /// findings.
    /// </summary>
    static readonly Dictionary<string, (string Title, string Hint)> JunkDirs =
        new(StringComparer.OrdinalIgnoreCase) {
            ["node_modules"] = ("Папки node_modules", "восстанавливаются командой npm install"),
            ["__pycache__"] = ("Кэш Python (__pycache__)", "Python создаст его заново"),
            [".pytest_cache"] = ("Кэш pytest", "создаётся при запуске тестов"),
            [".mypy_cache"] = ("Кэш mypy", "создаётся при проверке типов"),
            [".next"] = ("Сборки Next.js", "пересобираются командой next build"),
            ["windows.old"] = ("Старая копия Windows", "удаляйте через «Очистку диска» Windows, раздел системных файлов"),
            ["$windows.~bt"] = ("Остатки обновления Windows", "удаляйте через «Очистку диска» Windows"),
        };
    static readonly HashSet<string> TempExt = new(StringComparer.OrdinalIgnoreCase)
        { ".tmp", ".temp", ".dmp", ".chk", ".~tmp", ".crdownload" };
    static readonly HashSet<string> InstallerExt = new(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".msi", ".iso", ".zip", ".rar", ".7z", ".img", ".apk" };
    static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".ts" };
    // Системные папки: их поддеревья помечаются защищёнными.
    static readonly string[] ProtTrees = new[] { Dirs.Windows, Dirs.ProgramFiles, Dirs.ProgramFilesX86, Dirs.ProgramData }
        .Select(p => p.TrimEnd('\\').ToLowerInvariant()).ToArray();
    /// <summary>
    /// Lowercased, trimmed roots checked with Safety.Under before a folder is flagged as junk.
    /// </summary>
    static readonly string[] JunkSkip = new[] { Dirs.J(Dirs.Roaming, "npm"), Dirs.J(Dirs.Local, "Programs"),
        Dirs.ProgramFiles, Dirs.ProgramFilesX86, Dirs.ProgramData }
        .Select(p => p.TrimEnd('\\').ToLowerInvariant()).ToArray();

    public static AnalysisResult Run(string root, IProgress<(long Count, string Path)> progress, CancellationToken ct) {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var res = new AnalysisResult();
        var rootNode = new DirNode { Name = root, Path = root };
        res.Root = rootNode;
        var all = new List<DirNode> { rootNode };          // родитель всегда раньше в списке

        // Depth-first walk; each popped folder is read once and its subfolders are pushed.
        var stack = new Stack<DirNode>();
        stack.Push(rootNode);

        var topFiles = new TopN(300);
        var types = new Dictionary<string, (long, long)>(StringComparer.OrdinalIgnoreCase);
        // Capacities limit only the listed items; each Total still counts every matching file.
        var temp = new TopN(400); var logs = new TopN(300); var installers = new TopN(300);
        var videos = new TopN(200); var old = new TopN(300);
        var oldCut = DateTime.Now.AddDays(-365);
        var junk = new List<(string Key, DirNode Node)>();      // корень мусорного дерева
        var dlCut = DateTime.Now.AddDays(-30);               // «старый» установщик — больше месяца в Загружках
        long count = 0;
        var lastProgress = DateTime.UtcNow;

        while (stack.Count > 0) {
            // The code after the loop still runs, so a cancelled walk returns the folders scanned
            // so far.
            if (ct.IsCancellationRequested) { res.Stopped = true; break; }
            var node = stack.Pop();
            List<FileSystemInfo> entries;
            // A folder that fails to enumerate keeps Own and Files at zero.
            try { entries = new DirectoryInfo(node.Path).EnumerateFileSystemInfos("*", Walk.ShallowAll).ToList(); }
            catch { continue; }                              // папка недоступна для чтения — просто не считаем

            foreach (var e in entries) {
                if (e is DirectoryInfo d) {
                    // Counting the reparse point as an entry keeps its parent out of the
                    // empty-folder list.
                    if ((d.Attributes & FileAttributes.ReparsePoint) != 0) { node.Files++; continue; }   // junction: 0 байт, без обхода
                    // Protected is inherited or set when the lowercased, trimmed path equals a
                    // ProtTrees entry exactly.
                    var child = new DirNode {
                        Name = d.Name, Path = d.FullName, Parent = node,
                        Protected = node.Protected || ProtTrees.Contains(d.FullName.TrimEnd('\\').ToLowerInvariant()),
                        InJunk = node.InJunk, InDownloads = node.InDownloads,
                    };
                    var lower = d.Name.ToLowerInvariant();
                    if (lower is "downloads" or "загрузки") child.InDownloads = true;
                    // Children inherit InJunk, so only the outermost junk folder is recorded; a
                    // node_modules needs a package.json beside it. Junk folders are still walked
                    // so their Size is computed.
                    if (JunkDirs.ContainsKey(lower) && !child.InJunk && !child.Protected
                        && !Safety.Under(d.FullName.ToLowerInvariant(), JunkSkip)
                        && (lower != "node_modules" || File.Exists(Path.Combine(node.Path, "package.json")))) {
                        child.InJunk = true;                // папку считаем мусором целиком
                        junk.Add((lower, child));
                    }
                    node.Children.Add(child);
                    all.Add(child);
                    stack.Push(child);
                } else if (e is FileInfo f) {
                    long size;
                    // Files whose length cannot be read are left out of every total.
                    try { size = f.Length; } catch { continue; }
                    node.Own += size;
                    node.Files++;
                    count++;
                    var ext = f.Extension;
                    // Stores bytes and count per extension: two .txt files of 100 and 50 bytes
                    // give (150, 2).
                    types[ext] = types.TryGetValue(ext, out var cur) ? (cur.Item1 + size, cur.Item2 + 1) : (size, 1);
                    topFiles.Add(size, f.FullName);
                    // The else-if chain puts a file in at most one of temp, logs, installers or
                    // videos, while the old check is independent; 10L << 20 is 10 MiB.
                    if (!node.Protected && !node.InJunk) {
                        if (TempExt.Contains(ext)) temp.Add(size, f.FullName);
                        else if (ext.Equals(".log", StringComparison.OrdinalIgnoreCase) && size > 10L << 20) logs.Add(size, f.FullName);
                        else if (node.InDownloads && InstallerExt.Contains(ext) && SafeTime(f) < dlCut) installers.Add(size, f.FullName);
                        else if (VideoExt.Contains(ext) && size > 500L << 20) videos.Add(size, f.FullName);
                        // 50L << 20 is 52,428,800 bytes.
                        if (size > 50L << 20 && SafeTime(f) < oldCut) old.Add(size, f.FullName);
                    }
                    var now = DateTime.UtcNow;
                    // Reports at most once per 120 ms, and only after a file.
                    if ((now - lastProgress).TotalMilliseconds > 120) { lastProgress = now; progress?.Report((count, node.Path)); }
                }
            }
        }

        // размеры: собственные + от потомков к предкам (список в порядке «родитель раньше»)
        foreach (var dn in all) dn.Size = dn.Own;
        // Going backwards visits every child before its parent, so each child's total is complete
        // when added; index 0 is the root.
        for (int i = all.Count - 1; i > 0; i--) {
            var dn = all[i];
            dn.Parent!.Size += dn.Size;
            dn.Parent.Files += dn.Files;
        }
        foreach (var dn in all) dn.Children.Sort((a, b) => b.Size.CompareTo(a.Size));

        res.Biggest = topFiles.Sorted();
        res.OldFiles = old.Sorted();
        // Folders still on the stack after a stop were never read, so neither they nor their
        // ancestors are known to be empty.
        var unread = new HashSet<DirNode>();
        foreach (var p in stack)
            for (var n = p; n is not null && unread.Add(n); n = n.Parent) { }
        var appdataLower = Path.Combine(Dirs.User, "AppData").ToLowerInvariant();
        foreach (var dn in all) {          // пустые папки: только те, у чьего родителя есть файлы
            if (res.EmptyDirs.Count >= 3000) break;
            // Files is now a subtree count, so only folders with nothing beneath qualify; a
            // non-empty parent limits this to the topmost folder of an empty chain and excludes
            // the root.
            if (dn.Parent is null || dn.Files != 0 || dn.Protected || dn.Parent.Files == 0 || unread.Contains(dn)) continue;
            // Skips folders under the user's AppData and those for which Safety.IsProtected
            // returns true.
            if (!dn.Path.ToLowerInvariant().StartsWith(appdataLower + "\\") && !Safety.IsProtected(dn.Path))
                res.EmptyDirs.Add(dn.Path);
        }
        // Keeps the 150 extensions with the most bytes.
        res.Types = types.Select(kv => (kv.Key, kv.Value.Item1, kv.Value.Item2))
            .OrderByDescending(x => x.Item2).Take(150).ToList();

        void AddFinding(string title, string hint, TopN top) {
            // Categories with no matched bytes add no finding.
            if (top.Total <= 0) return;
            res.Findings.Add(new Finding(title, hint, top.Sorted(), top.Total));
        }
        // мусорные папки сводим по видам, внутри — по убыванию размера
        foreach (var g in junk.GroupBy(x => JunkDirs[x.Key].Title)) {
            // Sizes are rolled-up subtree totals, so each entry is a whole junk folder.
            var acc = g.OrderByDescending(x => x.Node.Size).Select(x => (x.Node.Size, x.Node.Path)).ToList();
            // JunkDirs titles are distinct, so each group holds one key and its hint.
            res.Findings.Add(new Finding(g.Key, JunkDirs[g.First().Key].Hint, acc, acc.Sum(x => x.Size)));
            foreach (var (key, n) in g) res.JunkNodes[n.Path] = n;
        }
        AddFinding("Временные файлы", ".tmp, .dmp, недокачанные .crdownload", temp);
        AddFinding("Большие логи", "файлы .log больше 10 МБ", logs);
        AddFinding("Старые установщики в «Загрузках»", "архивы и установщики старше месяца", installers);
        AddFinding("Большие видео", "больше 500 МБ — посмотрите, нужны ли", videos);
        // Drops findings under 1 MiB (1,048,576 bytes), junk groups included, and orders the rest
        // by total.
        res.Findings = res.Findings.Where(f => f.Total >= 1 << 20).OrderByDescending(f => f.Total).ToList();
        res.FileCount = count;
        res.Elapsed = sw.Elapsed;
        return res;
    }

    /// <summary>
    /// An unreadable timestamp becomes DateTime.MaxValue, so no age comparison treats the file as
    /// old.
    /// </summary>
    static DateTime SafeTime(FileInfo f) { try { return f.LastWriteTime; } catch { return DateTime.MaxValue; } }
}
