/*
 * Searches a folder for files with identical content on a worker task, shows them grouped in a
 * grid, and removes the copies the user marks. Run reads the folder and minimum size, passes a
 * cancellation token and a progress reporter to Duplicates.Find, and stores the result in _groups,
 * which every other method reads. Bind flattens the groups into a grouped view, and UpdateMarked
 * recomputes the marked total after each change to a Marked flag. Delete skips groups whose files
 * changed since the scan, refuses if any group is fully marked, drops protected paths, asks for
 * confirmation, then prunes _groups to the files still on disk. While _busy is set, marking and
 * deleting return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Metla.Core;

namespace Metla.Pages;

public partial class DuplicatesPage : UserControl, IPage, IRefreshable, IBusy
{
    /// <summary>
    /// Completed with TrySetResult, so completing it again after the first time does nothing.
    /// </summary>
    private readonly TaskCompletionSource _ready = new();
    public Task Ready => _ready.Task;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set from the start of Run's search until its finally block. Run uses it to refuse a second
    /// concurrent search.
    /// </summary>
    private bool _busy;
    public bool IsBusy => _busy;
    /// <summary>
    /// Each inner list is one set of identical files. Delete removes files from these lists in
    /// place and drops any group left with fewer than two files.
    /// </summary>
    private List<List<DupFile>> _groups = new();

    public DuplicatesPage()
    {
        InitializeComponent();
        // Setting IsChecked on the saved rule's radio button raises Keep_Checked. An unknown saved
        // value selects KeepOldest, and Keep_Checked then saves "oldest".
        PathBox.Text = Dirs.User;
        (AppSettings.Current.DupKeep switch
        {
            "newest" => KeepNewest,
            "shortest" => KeepShortest,
            _ => KeepOldest,
        }).IsChecked = true;
    }

    public void Shown()
    {
        // In snapshot mode, a search of Documents starts only when the page is idle and has no
        // results. In that case Run completes _ready when it finishes.
        if (App.Snapshot && !_busy && _groups.Count == 0)
        {
            PathBox.Text = Dirs.J(Dirs.User, "Documents");
            Run();
        }
        else _ready.TrySetResult();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // A null result leaves the current path text unchanged.
        var dir = FolderPicker.Pick(Window.GetWindow(this), "Где искать дубликаты?");
        if (dir != null) PathBox.Text = dir;
    }

    private void Go_Click(object sender, RoutedEventArgs e) => Run();
    /// <summary>
    /// Cancel only requests a stop. After Find returns, Run checks the token to label the result as
    /// stopped or incomplete.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private async Task Run()
    {
        if (_busy) return;

        var root = PathBox.Text.Trim();
        if (!System.IO.Directory.Exists(root))
        {
            Dialog.Info(Window.GetWindow(this), "Папка не найдена", root);
            _ready.TrySetResult();
            return;
        }

        // The value is in megabytes, and a comma is accepted as the decimal point. Text that does
        // not parse gives 1 MB, and a negative value becomes 0. For example, "0,5" gives 0.5 MB,
        // which is 524288 bytes.
        var min = double.TryParse(MinBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var m) ? Math.Max(0, m) : 1.0;
        // The floor of 1 byte means a minimum of 0 still excludes empty files.
        long minBytes = Math.Max(1, (long)(min * 1024 * 1024));

        _busy = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        GoButton.IsEnabled = false; StopButton.IsEnabled = true;
        Bar.Visibility = Visibility.Visible;
        // Old results and the marked count are cleared first, so nothing from the previous scan
        // can be marked or deleted during the search.
        Grid.ItemsSource = null; _groups = new();
        UpdateMarked();

        // The Progress object is created on the UI thread, so its callbacks update InfoText on
        // that thread.
        var progress = new Progress<string>(s => InfoText.Text = s);
        try
        {
            // The finally block restores the buttons and the progress bar even if Find throws.
            _groups = await Task.Run(() => Duplicates.Find(root, minBytes, progress, ct));
        }
        catch (Exception ex) { InfoText.Text = "Поиск не удался: " + ex.Message; _ready.TrySetResult(); return; }
        finally
        {
            _busy = false;
            GoButton.IsEnabled = true; StopButton.IsEnabled = false;
            Bar.Visibility = Visibility.Collapsed;
        }

        if (_groups.Count == 0)
        {
            InfoText.Text = ct.IsCancellationRequested ? "Поиск остановлен." : "Дубликатов не найдено.";
            Bind();
            _ready.TrySetResult();
            return;
        }
        // Every file in a group has the same content, so the first file's size stands for the
        // group. Three 10 MB copies waste 20 MB.
        var wasted = _groups.Sum(g => g[0].Size * (g.Count - 1));
        InfoText.Text = $"Найдено групп: {_groups.Count}, лишние копии занимают {Fmt.Size(wasted)}." +
                        (ct.IsCancellationRequested ? " Поиск остановлен — список неполный." : "");
        Bind();
        _ready.TrySetResult();
    }

    private void Bind()
    {
        // Grouping the flat list by DupFile.Group gives each group its own expander header in the
        // grid.
        var view = new ListCollectionView(_groups.SelectMany(g => g).ToList());
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DupFile.Group)));
        Grid.ItemsSource = view;
        UpdateMarked();
    }

    private void UpdateMarked()
    {
        var marked = _groups.SelectMany(g => g).Where(f => f.Marked).ToList();
        MarkedText.Text = marked.Count == 0 ? "" : $"Отмечено: {marked.Count} ({Fmt.Size(marked.Sum(f => f.Size))})";
    }

    private void Mark_Click(object sender, RoutedEventArgs e) => UpdateMarked();

    private void AutoMark_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        var rule = AppSettings.Current.DupKeep;
        foreach (var g in _groups)
        {
            // The newest rule keeps the latest Modified time. The shortest rule keeps the shortest
            // path, and an equal length goes to the older file. Any other rule keeps the oldest.
            // On equal keys, the stable ordering keeps whichever file comes first in the group.
            var keep = rule switch
            {
                "newest" => g.OrderByDescending(f => f.Modified).First(),
                "shortest" => g.OrderBy(f => f.Path.Length).ThenBy(f => f.Modified).First(),
                _ => g.OrderBy(f => f.Modified).First(),
            };
            // Files are compared by reference, so exactly one file per group stays unmarked even
            // when timestamps are equal.
            foreach (var f in g) f.Marked = f != keep;
        }
        UpdateMarked();
    }

    private void Unmark_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        foreach (var f in _groups.SelectMany(g => g)) f.Marked = false;
        UpdateMarked();
    }

    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is DupFile f) Shell.Reveal(f.Path);
    }

    private void Recycle_Click(object sender, RoutedEventArgs e) => Delete(false);
    private void DeleteForever_Click(object sender, RoutedEventArgs e) => Delete(true);

    /// <summary>
    /// Length and last-write time must still match the scan; the content is not read again. Any I/O
    /// exception counts as changed.
    /// </summary>
    private static bool Unchanged(DupFile f)
    {
        try
        {
            var fi = new System.IO.FileInfo(f.Path);
            return fi.Exists && fi.Length == f.Size && fi.LastWriteTime == f.Modified;
        }
        catch { return false; }
    }

    private async Task Delete(bool forever)
    {
        if (_busy)
        {
            InfoText.Text = "Дождитесь окончания поиска.";
            return;
        }

        var owner = Window.GetWindow(this);

        // Группы, где файлы изменились после поиска, не трогаем целиком
        var stale = _groups.Where(g => g.Any(f => f.Marked)
            && (!g.Any(f => !f.Marked && Unchanged(f)) || g.Any(f => f.Marked && !Unchanged(f)))).ToList();
        // A group is stale if it has marks and either no unmarked copy is still unchanged or some
        // marked copy has changed. A fully marked group has no unmarked copy, so it is always
        // stale.
        if (stale.Count > 0)
        {
            if (!_groups.All(g => g.All(f => f.Marked)))
                Dialog.Info(owner, "Часть групп пропущена",
                    $"В {stale.Count} {Fmt.Plural(stale.Count, "группе", "группах", "группах")} файлы изменились, переместились или удалены после поиска. " +
                    "Эти группы не трогаем — запустите поиск заново.");
        }

        // Only marked files from groups that are not stale are considered.
        var marked = _groups.Except(stale).SelectMany(g => g).Where(f => f.Marked).ToList();
        if (marked.Count == 0)
        {
            InfoText.Text = "Отметьте флажками копии, которые не нужны.";
            return;
        }

        // Every group is checked, including stale ones, so a single fully marked group blocks the
        // whole deletion.
        var empty = _groups.Where(g => g.All(f => f.Marked)).ToList();
        if (empty.Count > 0)
        {
            Dialog.Info(owner, "Останется ноль копий",
                $"В {empty.Count} {Fmt.Plural(empty.Count, "группе", "группах", "группах")} отмечены все файлы. " +
                "Оставьте хотя бы один — иначе файл пропадёт совсем.");
            return;
        }

        // Protected files are dropped from the deletion only. Their groups keep them as copies.
        marked = marked.Where(f => !Safety.IsProtected(f.Path)).ToList();
        if (marked.Count == 0)
        {
            InfoText.Text = "Удалять нечего: отмеченные файлы защищены или изменились.";
            return;
        }

        var size = marked.Sum(f => f.Size);
        // At most 10 paths are listed. With 25 marked files, a final line counts the other 15.
        var paths = string.Join("\n", marked.Take(10).Select(f => f.Path)) +
                    (marked.Count > 10 ? $"\n…и ещё {marked.Count - 10}" : "");
        var ok = forever
            ? Dialog.Confirm(owner, "Удалить насовсем " + Fmt.Size(size) + "?",
                paths + "\n\nВосстановить будет нельзя.", "Удалить", true, "Отмена")
            : Dialog.Confirm(owner, $"В корзину {marked.Count} {Fmt.Plural(marked.Count, "файл", "файла", "файлов")}?",
                paths, "В корзину", false, "Отмена");
        if (!ok) return;

        var list = marked.Select(f => f.Path).ToList();
        // Success is judged by whether the file still exists, not by exceptions. DeleteForever
        // errors are swallowed, and any path still present afterwards counts as failed.
        var failed = await Task.Run(() =>
        {
            if (forever)
            {
                foreach (var p in list)
                    try { Walk.DeleteForever(p); } catch { }
            }
            else Native.SendToRecycleBin(list);
            return list.Where(System.IO.File.Exists).ToHashSet(StringComparer.OrdinalIgnoreCase);
        });
        // Ушло — значит не осталось на диске
        var gone = list.Where(p => !failed.Contains(p)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only files confirmed gone are removed from the groups. A group left with fewer than two
        // files is no longer a duplicate group.
        foreach (var g in _groups) g.RemoveAll(f => gone.Contains(f.Path));
        _groups.RemoveAll(g => g.Count < 2);
        Bind();
        MainWindow.Instance?.RefreshDrives();
        InfoText.Text = failed.Count == 0
            ? $"Готово: убрано {list.Count}."
            : $"Убрано {list.Count - failed.Count}, не получилось {failed.Count}.";
    }

    private void Keep_Checked(object sender, RoutedEventArgs e)
    {
        // The Tag holds the rule string. Settings are saved only when the rule actually changes.
        if (sender is RadioButton r && r.Tag is string rule && AppSettings.Current.DupKeep != rule)
        {
            AppSettings.Current.DupKeep = rule;
            AppSettings.Save();
        }
    }

    /// <summary>
    /// This starts a new search with the current box values. It is ignored while a search is
    /// running.
    /// </summary>
    public void RefreshPage() => Run();

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Shift+Delete deletes for good, and plain Delete recycles, but only while keyboard focus
        // is inside the grid.
        if (e.Key == Key.Delete && Grid.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            Delete(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        }
        if (e.Key == Key.Space && Grid.IsKeyboardFocusWithin && Grid.SelectedItems.Count > 0)
        {
            e.Handled = true;
            var refs = Grid.SelectedItems.OfType<DupFile>().ToList();
            // Space toggles the selection as one unit. If 2 of 3 selected files are marked, all 3
            // become marked; if all 3 are marked, all 3 are unmarked.
            var on = !refs.All(f => f.Marked);
            foreach (var f in refs) f.Marked = on;
            UpdateMarked();
        }
    }
}
