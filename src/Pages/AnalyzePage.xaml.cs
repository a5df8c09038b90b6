/*
 * Scans a chosen drive or folder on a background thread and shows the result in two grids: the
 * left one browses the directory tree one level at a time, the right one lists junk findings, big
 * files, old files, empty folders or file types from the same result. Run stores the result in
 * _res and opens its root; Open rebuilds the rows and breadcrumbs for _current, and ShowSide
 * rebuilds the right list from the checked tab. Delete reads the selection from whichever grid
 * last had focus, filters and confirms it, deletes off the UI thread, then patches the tree and
 * lists in place instead of rescanning. The _busy flag stops scans from overlapping.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Metla.Core;

namespace Metla.Pages;

public partial class AnalyzePage : UserControl, IPage, IRefreshable, IBusy
{
    /// <summary>
    /// Completed by the first scan that finishes and shows its results; later TrySetResult calls
    /// have no effect, so Ready only waits for that first scan.
    /// </summary>
    readonly TaskCompletionSource _ready = new();
    public Task Ready => _ready.Task;

    /// <summary>
    /// Null until a scan completes; ShowSide, Export and the in-place update after deletion check
    /// for this.
    /// </summary>
    AnalysisResult? _res;
    /// <summary>
    /// The node shown in the left grid; Up, Backspace and the refresh after deletion reopen from
    /// it.
    /// </summary>
    DirNode?       _current;
    CancellationTokenSource? _cts;
    /// <summary>
    /// When set, Target returns it instead of the checked drive chip; checking any drive chip
    /// clears it.
    /// </summary>
    string?        _customFolder;     // чип «Выбрать папку…»
    /// <summary>
    /// Decides which grid SelectedPaths reads; it starts as FolderGrid, so deleting works before
    /// either grid is focused.
    /// </summary>
    DataGrid?      _lastGrid;         // откуда пришёл фокус — для удаления
    bool           _busy;
    /// <summary>
    /// Root of the last completed scan; RefreshPage falls back to it when Target returns null.
    /// </summary>
    string?        _lastRoot;

    public bool IsBusy => _busy;

    public AnalyzePage()
    {
        InitializeComponent();
        // DriveChips exists only after InitializeComponent, so the chips are built after it.
        BuildChips();
        _lastGrid = FolderGrid;
    }

    // --- Чипы дисков ---------------------------------------------------

    public void Shown()
    {
        // На демонстрационном скриншоте сразу показываем анализ по умолчанию,
        // чтобы не было пустого состояния "Выберите диск".
        if (App.Snapshot && _res is null && !_busy)
        {
            // Stored as _customFolder as well, so Target and RefreshPage later use the same
            // folder.
            _customFolder = Dirs.J(Dirs.User, "Documents");
            _ = Run(_customFolder);
        }
    }

    void BuildChips()
    {
        DriveChips.Children.Clear();
        var first = true;
        foreach (var d in DriveInfo.GetDrives())
        {
            // Only fixed and removable drives that report ready get a chip; DriveInfo throws when
            // sizes are read from a drive that is not ready.
            if (d.DriveType is not (DriveType.Fixed or DriveType.Removable) || !d.IsReady) continue;
            // The label gets a leading space, so drive "C:\" labelled "System" shows as "C:
            // System".
            var l = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "" : " " + d.VolumeLabel;
            // Used space is total minus available free space: a 500 GB drive with 120 GB free
            // shows 380 GB used. The drive root is kept in Tag for Target.
            var rb = new RadioButton
            {
                Style = (Style)FindResource("Chip"), GroupName = "drive", Tag = d.Name,
                IsChecked = first, Content = d.Name.TrimEnd('\\') + l,
                ToolTip = $"занято {Fmt.Size(d.TotalSize - d.AvailableFreeSpace)} из {Fmt.Size(d.TotalSize)}",
            };
            // Picking a drive drops any custom folder, so Target returns that drive again.
            rb.Checked += (_, _) => _customFolder = null;
            DriveChips.Children.Add(rb);
            first = false;
        }
    }

    /// <summary>
    /// A custom folder wins; otherwise the Tag of the checked chip, or null when none is checked.
    /// </summary>
    string? Target() => _customFolder ?? DriveChips.Children.OfType<RadioButton>()
        .FirstOrDefault(r => r.IsChecked is true)?.Tag as string;

    void Folder_Click(object sender, RoutedEventArgs e)
    {
        var p = FolderPicker.Pick(Window.GetWindow(this), "Какую папку посмотреть?");
        if (p is null) return;
        _customFolder = p;
        // Unchecking does not raise Checked, so the handler from BuildChips leaves the new
        // _customFolder in place.
        foreach (var rb in DriveChips.Children.OfType<RadioButton>()) rb.IsChecked = false;
        InfoText.Text = "Выбрана папка: " + p;
    }

    void Go_Click(object sender, RoutedEventArgs e)
    {
        var t = Target();
        // The drive or folder may have disappeared since it was chosen, so its existence is
        // checked first.
        if (t is null || !Directory.Exists(t))
        { Dialog.Info(Window.GetWindow(this), "Не выбрано", "Выберите диск или папку."); return; }
        _ = Run(t);
    }

    /// <summary>
    /// Only signals the token given to the scan; Run still shows whatever result comes back and
    /// adds the incomplete-data note when it reports Stopped.
    /// </summary>
    void Stop_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    // --- Сканирование ------------------------------------------------

    async Task Run(string root)
    {
        // A second call during a scan is ignored, whether it comes from Go, RefreshPage or Shown.
        if (_busy) return;
        // A fresh token source per scan, so an earlier Stop cannot cancel a new scan.
        _busy = true; _cts = new();
        GoButton.IsEnabled = false; StopButton.IsEnabled = true; Bar.Visibility = Visibility.Visible;
        FolderGrid.ItemsSource = null; SideGrid.ItemsSource = null;
        InfoText.Text = "Сканирование " + root + "…";

        // Progress is created on the UI thread and posts its callback back there, so the callback
        // can set InfoText while the scan runs on the thread pool.
        var progress = new Progress<(long files, string name)>(p =>
            InfoText.Text = $"{Fmt.Count(p.files)} файлов · {p.name}");
        var ct = _cts.Token;
        try
        {
            _res = await Task.Run(() => DiskAnalyzer.Run(root, progress, ct));
        }
        finally
        {
            // Runs even when the scan throws, so the buttons and _busy are reset and another scan
            // can start.
            _busy = false; GoButton.IsEnabled = true; StopButton.IsEnabled = false; Bar.Visibility = Visibility.Collapsed;
        }
        _lastRoot = root;
        var r = _res;
        // Seconds are rounded by the "0" format: 12.6 s shows as 13.
        InfoText.Text = $"{Fmt.Size(r.Root.Size)} в {Fmt.Count(r.FileCount)} файлах · {r.Elapsed.TotalSeconds:0} с"
                      + (r.Stopped ? " · остановлено, данные неполные" : "");
        Open(r.Root);
        ShowSide();
        // TrySetResult, because Run repeats and the task can complete only once.
        _ready.TrySetResult();
    }

    // --- Левая таблица (карта) ----------------------------------------

    void Open(DirNode node)
    {
        _current = node;
        UpButton.IsEnabled = node.Parent is not null;
        // Clamped to 1 so an empty folder of size 0 does not divide by zero; its shares come out
        // as 0.
        var total = Math.Max(1, node.Size);
        // At most 800 children become rows, taken in the order of Children. Share is the child's
        // fraction of this folder: 3 GB of 12 GB gives 0.25, a quarter-filled bar.
        var rows = node.Children.Take(800).Select(c => new FolderRow
        {
            Node = c, Name = c.Name, Path = c.Path, Size = c.Size, Files = c.Files,
            Share = (double)c.Size / total, Muted = c.Protected,
        }).ToList();
        // Bytes of files lying directly in this folder become a muted "[файлы]" row without a
        // Node, so it cannot be opened and SelectedPaths never offers it for deletion. A folder
        // with only such files gets this row at a share of 1.
        if (node.Own > 0 && node.Children.Count > 0)
            rows.Add(new FolderRow { Name = "[файлы]", Path = node.Path, Size = node.Own,
                                     Share = (double)node.Own / total, Muted = true });
        else if (node.Children.Count == 0 && node.Own > 0)
            rows.Add(new FolderRow { Name = "[файлы]", Path = node.Path, Size = node.Own, Share = 1, Muted = true });
        FolderGrid.ItemsSource = rows;

        Crumbs.Children.Clear();
        var chain = new List<DirNode>();
        // Walks Parent links up to the root and then reverses, so the chain runs root first and
        // the current node last.
        for (var n = node; n is not null; n = n.Parent) chain.Add(n);
        chain.Reverse();
        for (var i = 0; i < chain.Count; i++)
        {
            var n = chain[i];
            if (i > 0) Crumbs.Children.Add(new TextBlock { Text = " › ", VerticalAlignment = VerticalAlignment.Center });
            // The current node is shown as bold text with its size; every ancestor becomes a
            // button that reopens the node kept in its Tag.
            if (i == chain.Count - 1)
                Crumbs.Children.Add(new TextBlock { Text = n.Name.TrimEnd('\\') + $" ({Fmt.Size(n.Size)})", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            else
            {
                // TrimEnd turns a drive root such as "C:\" into "C:".
                var b = new Button { Style = (Style)FindResource("Quiet"), Content = n.Name.TrimEnd('\\'), Tag = n };
                b.Click += (s, _) => Open((DirNode)((Button)s).Tag);
                Crumbs.Children.Add(b);
            }
        }
    }

    void Up_Click(object sender, RoutedEventArgs e) { if (_current?.Parent is not null) Open(_current.Parent); }

    void FolderGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only folders with children are opened; other folders and the "[файлы]" row are shown in
        // Explorer instead, the latter by its folder path.
        if (FolderGrid.SelectedItem is FolderRow { Node: { } n } && n.Children.Count > 0) Open(n);
        else if (FolderGrid.SelectedItem is FolderRow r) Shell.Reveal(r.Path);
    }

    void FolderGrid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Handled so the DataGrid does not also act on the key, for example by moving the
        // selection down on Enter.
        if (e.Key == System.Windows.Input.Key.Back && _current?.Parent is { } up) { Open(up); e.Handled = true; }
        else if (e.Key == System.Windows.Input.Key.Enter && FolderGrid.SelectedItem is FolderRow { Node: { } n } && n.Children.Count > 0)
        { Open(n); e.Handled = true; }
    }

    // --- Правая таблица (цепочки) -------------------------------------

    void Side_Checked(object sender, RoutedEventArgs e) => ShowSide();

    void ShowSide()
    {
        // SideGrid can still be null when a Checked event fires while InitializeComponent is
        // running.
        if (_res is null || SideGrid is null) return;
        List<SideRow> rows;
        var grouped = false;
        if (TabTips.IsChecked == true)
        {
            // Up to 300 items per finding; each row carries its finding's title, hint and total so
            // the view can group them under it.
            rows = _res.Findings.SelectMany(f => f.Items.Take(300).Select(it => new SideRow
            {
                Group = f.Title, GroupHint = f.Hint, GroupTotal = Fmt.Size(f.Total),
                Name = Path.GetFileName(it.path), Path = it.path, Size = it.bytes,
            })).ToList();
            grouped = true;
            SideEmpty.Text = rows.Count == 0 ? "Ничего похожего на мусор не найдено." : "";
        }
        else if (TabOld.IsChecked == true)
        {
            // Extra is the last-write date read from disk now, empty if reading fails.
            rows = _res.OldFiles.Select(b => new SideRow
            {
                Name = Path.GetFileName(b.path), Path = b.path, Size = b.bytes, Extra = SafeDate(b.path),
            }).ToList();
            SideEmpty.Text = rows.Count == 0 ? "Крупных файлов, не менявшихся больше года, нет." : "";
        }
        else if (TabEmpty.IsChecked == true)
        {
            // Extra shows the parent folder, because the name alone of an empty folder says
            // little.
            rows = _res.EmptyDirs.Select(p => new SideRow
            { Name = Path.GetFileName(p), Path = p, Extra = Path.GetDirectoryName(p) ?? "" }).ToList();
            SideEmpty.Text = rows.Count == 0 ? "Пустых папок нет." : $"Пустых папок: {rows.Count}. Папки в AppData и системные не показываются.";
        }
        else if (TabBig.IsChecked == true)
        {
            rows = _res.Biggest.Select(b => new SideRow
            { Name = Path.GetFileName(b.path), Path = b.path, Size = b.bytes, Extra = Path.GetExtension(b.path).TrimStart('.').ToLowerInvariant() }).ToList();
            SideEmpty.Text = "";
        }
        else
        {
            // Share is of the whole scanned size: 2 GB of one type in a 40 GB root shows about 5%.
            // Type rows get no Path.
            var total = Math.Max(1, _res.Root.Size);
            rows = _res.Types.Select(t => new SideRow
            { Name = string.IsNullOrEmpty(t.ext) ? "без расширения" : t.ext.ToLowerInvariant(), Size = t.bytes, Extra = $"{Fmt.Count(t.count)} шт · {(double)t.bytes / total:P0}" }).ToList();
            SideEmpty.Text = "";
        }

        SideEmpty.Visibility = SideEmpty.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A ListCollectionView is used so junk rows can be grouped by their Group property; other
        // tabs leave it ungrouped.
        var view = new ListCollectionView(rows);
        if (grouped) view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        SideGrid.ItemsSource = view;
    }

    void SideGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Rows without a path, such as file-type rows, are skipped.
        if (SideGrid.SelectedItem is SideRow { Path.Length: > 0 } r) Shell.Reveal(r.Path);
    }

    /// <summary>
    /// Focus entering either grid records it as the source for SelectedPaths.
    /// </summary>
    void Grid_GotFocus(object sender, RoutedEventArgs e) => _lastGrid = sender as DataGrid;

    // --- Действия над выделенным -------------------------------------

    List<string> SelectedPaths()
    {
        // The "[файлы]" row has no Node and is dropped, so the current folder is never selected
        // through it.
        if ((_lastGrid ?? FolderGrid) == FolderGrid)
            return FolderGrid.SelectedItems.OfType<FolderRow>().Where(r => r.Node is not null).Select(r => r.Path).ToList();
        return SideGrid.SelectedItems.OfType<SideRow>().Where(r => r.Path.Length > 0).Select(r => r.Path).ToList();
    }

    void Reveal_Click(object sender, RoutedEventArgs e)
    { if (SelectedPaths().FirstOrDefault() is { } p) Shell.Reveal(p); }

    void Recycle_Click(object sender, RoutedEventArgs e) => _ = Delete(false);
    void DeleteForever_Click(object sender, RoutedEventArgs e) => _ = Delete(true);

    long SizeOf(string path)
    {
        if (File.Exists(path)) { try { return new FileInfo(path).Length; } catch { return 0; } }
        if (_res?.JunkNodes.TryGetValue(path, out var n) == true) return n.Size;
        return Find(_res?.Root, path)?.Size ?? 0;
    }

    static DirNode? Find(DirNode? root, string path)
    {
        if (root is null) return null;
        DirNode? cur = root;
        while (cur is not null)
        {
            if (cur.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) return cur;
            cur = cur.Children.FirstOrDefault(c => path.StartsWith(c.Path + "\\", StringComparison.OrdinalIgnoreCase)
                                                   || c.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        }
        return null;
    }

    async Task Delete(bool forever)
    {
        var w = Window.GetWindow(this);
        var paths = SelectedPaths();
        if (paths.Count == 0) { StatusText.Text = "Сначала выделите файлы или папки."; return; }

        // Protected paths are taken out first and listed to the user.
        var prot = paths.Where(Safety.IsProtected).ToList();
        paths = paths.Except(prot).ToList();
        // Paths inside another selected path are dropped: with D:\X and D:\X\y.txt only D:\X
        // remains, so nothing is counted twice or deleted after its parent.
        paths = paths.Where(p => !paths.Any(q => q != p && p.StartsWith(q + "\\", StringComparison.OrdinalIgnoreCase))).ToList();
        if (prot.Count > 0) Dialog.Info(w, "Эти пути защищены", "Метла не удаляет системные папки, профиль, документы, сохранения игр и миры Minecraft:\n\n" + string.Join("\n", prot.Take(10)));
        if (paths.Count == 0) return;

        // Пустые папки могли что-то получить с момента скана — перепроверяем.
        if (TabEmpty.IsChecked == true && _lastGrid == SideGrid)
        {
            // A folder that now has entries, or cannot be listed, is skipped rather than deleted.
            var filled = paths.Where(p => { try { return Directory.Exists(p) && Directory.EnumerateFileSystemEntries(p).Any(); } catch { return true; } }).ToList();
            if (filled.Count > 0)
            {
                paths = paths.Except(filled).ToList();
                Dialog.Info(w, "Папки уже не пустые", "С момента сканирования в них что-то появилось, они пропущены:\n\n" + string.Join("\n", filled.Take(10)));
                if (paths.Count == 0) return;
            }
        }

        StatusText.Text = "Подсчёт размера…";
        // Sizes are summed on the thread pool; any path that throws counts as 0.
        var bytes = await Task.Run(() => paths.Sum(p => { try { return File.Exists(p) ? new FileInfo(p).Length : Walk.Size(p); } catch { return 0; } }));
        StatusText.Text = "";
        // At most ten paths are listed: fourteen give ten lines and "…и ещё 4".
        var lst = string.Join("\n", paths.Take(10)) + (paths.Count > 10 ? $"\n…и ещё {paths.Count - 10}" : "");
        var go = forever
            ? Dialog.Confirm(w, "Удалить насовсем " + Fmt.Size(bytes) + "?", lst + "\n\nВосстановить будет нельзя.", "Удалить", true, "Отмена")
            : Dialog.Confirm(w, "Переместить в корзину " + Fmt.Size(bytes) + "?", lst + "\n\nМесто освободится, когда очистите корзину.", "В корзину", false, "Отмена");
        if (!go) return;

        // File sizes are read before deletion, for the in-place update of their folders below.
        var fileSizes = paths.Where(File.Exists).ToDictionary(p => p, SizeOf, StringComparer.OrdinalIgnoreCase);
        StatusText.Text = "Удаляю…";
        // Permanent deletion goes path by path with errors swallowed; the recycle bin gets all
        // paths in one call.
        var failed = await Task.Run(() =>
        {
            if (forever)
                foreach (var p in paths) { try { Walk.DeleteForever(p); } catch { } }
            else
                Native.SendToRecycleBin(paths);
            // Failure is judged by whether the path still exists afterwards, not by exceptions.
            return paths.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        });
        var gone = new HashSet<string>(paths.Except(failed), StringComparer.OrdinalIgnoreCase);

        // Обновляем дерево, цифры и таблицы — без повторного скана.
        if (_res is { } res)
        {
            foreach (var p in gone)
            {
                // The root has no Parent and is never removed. Every ancestor loses the node's
                // size and file count: removing a 2 GB folder under D:\A takes 2 GB off both D:\A
                // and D:\.
                var n = Find(res.Root, p);
                if (n?.Parent is not null)
                {
                    n.Parent.Children.Remove(n);
                    for (var a = n.Parent; a is not null; a = a.Parent) { a.Size -= n.Size; a.Files -= n.Files; }
                }
                // A file is no node: its folder loses it from its own files, and every ancestor
                // from its size and file count.
                else if (n is null && fileSizes.TryGetValue(p, out var fs) && Find(res.Root, Path.GetDirectoryName(p) ?? "") is { } dir)
                {
                    dir.Own -= fs;
                    for (var a = dir; a is not null; a = a.Parent) { a.Size -= fs; a.Files--; }
                }
                foreach (var f in res.Findings) f.Items.RemoveAll(x => gone.Contains(x.path));
                res.Biggest.RemoveAll(x => gone.Contains(x.path));
                res.OldFiles.RemoveAll(x => gone.Contains(x.path));
                res.EmptyDirs.RemoveAll(x => gone.Contains(x));
            }
            // Both grids are rebuilt from the patched result.
            if (_current is not null) Open(_current);
            ShowSide();
        }
        MainWindow.Instance?.RefreshDrives();
        StatusText.Text = failed.Count == 0
            ? $"Готово: удалено {gone.Count}."
            : $"Удалено {gone.Count}, не получилось {failed.Count} — файлы заняты или нет прав.";
    }

    /// <summary>
    /// Empty when the file is gone or cannot be read.
    /// </summary>
    static string SafeDate(string path)
    { try { return Fmt.Date(File.GetLastWriteTime(path)); } catch { return ""; } }

    public void RefreshPage()
    {
        // Prefers the current chip or custom folder, falling back to the last scanned root.
        var t = Target() ?? _lastRoot;
        if (t is not null && Directory.Exists(t)) _ = Run(t);
    }

    // Delete в обеих таблицах.
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Plain Delete sends to the recycle bin, Shift+Delete deletes permanently; handled here on
        // the page so both grids get it.
        if (e.Key == System.Windows.Input.Key.Delete && (FolderGrid.IsKeyboardFocusWithin || SideGrid.IsKeyboardFocusWithin))
        { e.Handled = true; _ = Delete((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0); }
    }

    void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_res is null || _current is null) { StatusText.Text = "Сначала просканируйте диск."; return; }
        var rows = new List<string[]>();
        // Only the current folder's children are exported, not the whole tree, plus whatever the
        // right grid shows. Sizes are in MiB with one decimal in the current culture: 1572864
        // bytes gives 1.5.
        foreach (var n in _current.Children)
            rows.Add(new[] { "папка", n.Path, (n.Size / 1048576.0).ToString("0.0"), n.Files.ToString(), "" });
        if (SideGrid.ItemsSource is { } rs)
            foreach (var x in rs.OfType<SideRow>())
                rows.Add(new[] { x.Group.Length > 0 ? x.Group : TabBig.IsChecked == true ? "крупный файл"
                          : TabOld.IsChecked == true ? "старый файл" : TabEmpty.IsChecked == true ? "пустая папка" : "тип",
                          x.Path.Length > 0 ? x.Path : x.Name, (x.Size / 1048576.0).ToString("0.0"), "", x.Extra });
        var saved = Csv.Save(Window.GetWindow(this), "Анализ диска.csv",
            new[] { "Что", "Путь", "Размер, МБ", "Файлов", "Примечание" }, rows);
        // The status changes only when Csv.Save returns a path.
        if (saved is not null) StatusText.Text = "Сохранено: " + saved;
    }
}
