/*
 * Builds the page's data from the cleanup categories: items are grouped under group headers and
 * bound to the UI, and each scan or delete pass goes through one Scan method guarded by a busy
 * flag. An item change refreshes its group header, recomputes the selected total and marks the
 * selection for saving. The selection is saved after a preset click, when the page is hidden and
 * before a delete. Scan first calls Cleaner.Plan. It then sizes every item with at most four
 * running at once, or deletes the selected items one by one, optionally after a restore point.
 * After a delete it logs the cleanup, reports free space before and after, and rechecks the
 * low-space warning.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Metla.Core;

namespace Metla.Pages;

/// <summary>
/// Header row for one group value; every property it exposes is derived from Items, and Changed
/// raises notifications for all three derived ones.
/// </summary>
public sealed class CleanGroup : Observable
{
    public string Name { get; init; } = "";
    public ObservableCollection<CleanItem> Items { get; } = new();

    /// <summary>
    /// Set while the AllOn setter flips items: each item's OnChanged calls Changed, so without this
    /// flag the group would notify once per item instead of once.
    /// </summary>
    bool _updating;

    // трёхсостояный для заголовка группы: всё / ничего / частично
    public bool? AllOn
    {
        get
        {
            // For a group where every item is on this returns true, and for a mixed group it
            // returns null, the third checkbox state.
            if (Items.All(i => i.On)) return true;
            if (Items.Any(i => i.On)) return null;
            return false;
        }
        set
        {
            // один вызов сеттера ставит все пункты в одинаково — пересчёт и перерисовка
            // группы/итога нужны один раз, не на каждый пункт
            _updating = true;
            // The incoming value is ignored and the state toggles: if all items are on they all go
            // off, otherwise all go on. For example, with 2 of 3 on, v is true and all three end
            // up on.
            bool v = !Items.All(i => i.On);
            foreach (var it in Items) it.On = v;
            _updating = false;
            Changed();
        }
    }

    public long Total => Items.Sum(i => i.Found);
    /// <summary>
    /// Shows "…" until every item in the group has been scanned, then "пусто" when the sum is zero
    /// or less, otherwise the formatted size.
    /// </summary>
    public string TotalText => !Items.All(i => i.Scanned) ? "…" : Total <= 0 ? "пусто" : Fmt.Size(Total);

    public void Changed()
    {
        if (_updating) return;
        Raise(nameof(AllOn));
        Raise(nameof(Total));
        Raise(nameof(TotalText));
    }
}

public partial class CleanPage : UserControl, IPage, IRefreshable, IHideable, IBusy
{
    /// <summary>
    /// The same CleanItem instances are also held by the groups, so a change to an item shows in
    /// both its group and the page total.
    /// </summary>
    readonly List<CleanItem> _items = Cleaner.Categories();
    readonly List<CleanGroup> _groups = new();
    bool _busy, _scannedOnce;
    CancellationTokenSource? _cts;
    /// <summary>
    /// Set by every item's OnChanged callback and cleared only when the selection is saved.
    /// </summary>
    bool _selectionDirty;

    /// <summary>
    /// Completed when an analysis pass finishes; TrySetResult makes later passes a no-op, and
    /// delete passes never complete it.
    /// </summary>
    readonly TaskCompletionSource _ready = new();
    public Task Ready => _ready.Task;

    public bool IsBusy => _busy;

    public CleanPage()
    {
        InitializeComponent();
        // The saved selection is restored before the callbacks below are attached, so it is not
        // routed through them and does not mark the selection dirty.
        Cleaner.LoadSelection(_items);
        foreach (var grp in _items.GroupBy(i => i.Group))
        {
            var g = new CleanGroup { Name = grp.Key };
            foreach (var it in grp)
            {
                // Each closure captures its own group g, so an item refreshes only its own header,
                // then the page total.
                it.OnChanged = () => { g.Changed(); UpdateTotal(); _selectionDirty = true; };
                g.Items.Add(it);
            }
            _groups.Add(g);
        }
        GroupsList.ItemsSource = _groups;

        // Both options are shown only to an administrator, and the restore point box starts
        // checked only when the saved setting also asks for it.
        RebootLocked.Visibility = Safety.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        RestorePoint.Visibility = RebootLocked.Visibility;  // точка нужна только перед сторонней реальной очисткой
        RestorePoint.IsChecked = Safety.IsAdmin && AppSettings.Current.RestorePointBeforeClean;
    }

    public void Shown()
    {
        CheckLowSpace();
        // The first showing starts an analysis pass without awaiting it; later showings only
        // recheck free space.
        if (!_scannedOnce) _ = Scan(false);
    }

    public void RefreshPage() => _ = Scan(false);

    public void Hidden()
    {
        // выбор мог не сохраниться, если окно закрыли, перейдя на другую страницу
        SaveSelectionIfNeeded();
    }

    // место на системном диске — главный симптом «тормозит»: Windows начинает туго работать,
    // когда свободно меньше 10%
    void CheckLowSpace()
    {
        try
        {
            var d = new System.IO.DriveInfo(Dirs.SystemDrive);
            double freePct = (double)d.AvailableFreeSpace / d.TotalSize;
            // The warning shows when free space is under 10% or under 10 GiB. For example, 40 GB
            // free on a 500 GB disk is 8% and triggers it, and 8 GB free on a 60 GB disk is 13%
            // but is below the absolute limit.
            bool low = freePct < 0.10 || d.AvailableFreeSpace < 10L * 1024 * 1024 * 1024;
            LowSpace.Visibility = low ? Visibility.Visible : Visibility.Collapsed;
            if (low)
                LowSpaceText.Text = $"На системном диске {d.Name.TrimEnd('\\')} свободно {Fmt.Size(d.AvailableFreeSpace)} ({freePct:P0}). " +
                    "Windows начинает тормозить, когда места меньше 10%. Очистите кэши ниже, а крупное поищите во вкладке «Анализ диска».";
        }
        catch { LowSpace.Visibility = Visibility.Collapsed; }
    }

    void SaveSelectionIfNeeded()
    {
        // Clears the flag before saving, so a second call with no changes in between writes
        // nothing.
        if (!_selectionDirty) return;
        _selectionDirty = false;
        Cleaner.SaveSelection(_items);
    }

    void Preset_Click(object sender, RoutedEventArgs e)
    {
        // The save below happens only if the preset's item changes marked the selection dirty.
        if (sender is Button { Tag: string p }) Cleaner.ApplyPreset(_items, p);
        SaveSelectionIfNeeded();
    }

    void RestorePoint_Click(object sender, RoutedEventArgs e)
    {
        // Writes the setting to disk right away, so it persists even if no cleanup runs.
        AppSettings.Current.RestorePointBeforeClean = RestorePoint.IsChecked == true;
        AppSettings.Save();
    }

    void History_Click(object sender, RoutedEventArgs e)
    {
        var entries = Cleaner.History();
        var total = entries.Sum(x => x.Bytes);
        // Columns bind by property name, so the history entries must expose WhenText, SizeText and
        // Details.
        ListWindow.Show(Window.GetWindow(this), "История очисток",
            entries.Count == 0 ? "Очисток ещё не было." : $"Очисток: {entries.Count}, всего освобождено {Fmt.Size(total)}.",
            entries,
            new ListWindow.Column[]
            {
                new ListWindow.Column("Дата", "WhenText", 120) { Middle = false },
                new ListWindow.Column("Освобождено", "SizeText", 100),
                new ListWindow.Column("Подробности", "Details") { Middle = false }
            });
    }

    void UpdateTotal()
    {
        // While a pass runs, this returns after the sum and leaves in place the caption SetBusy
        // set. Item callbacks firing mid-scan therefore do not replace "Анализ…", and the button
        // stays disabled.
        long bytes = _items.Where(i => i.On).Sum(i => i.Found);
        if (_busy) return;
        TotalCaption.Text = "Выбрано:";
        TotalText.Text = Fmt.Size(bytes);
        CleanButton.IsEnabled = bytes > 0;
    }

    /// <summary>
    /// When busy goes false, the caption and total are left for UpdateTotal; every caller here
    /// calls it right after.
    /// </summary>
    void SetBusy(bool busy, string caption)
    {
        _busy = busy;
        Bar.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
        CleanButton.IsEnabled = !busy;
        RescanButton.IsEnabled = !busy;
        if (busy) { TotalCaption.Text = caption; TotalText.Text = "…"; }
    }

    async Task Scan(bool delete)
    {
        // A Rescan or Clean request during a running pass returns at once instead of starting a
        // second pass.
        if (_busy) return;
        _scannedOnce = true;
        SetBusy(true, delete ? "Очистка…" : "Анализ…");
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        await Task.Run(() => Cleaner.Plan(_items));
        // A delete pass works only on the selected items, while analysis covers all items. With
        // zero targets, the bar maximum is held at 1.
        var targets = delete ? _items.Where(i => i.On).ToList() : _items.ToList();
        Bar.IsIndeterminate = false;
        Bar.Maximum = Math.Max(1, targets.Count);
        Bar.Value = 0;

        if (!delete)
        {
            // независимые категории считаются параллельно (не больше четырёх сразу):
            // последовательный проход долго держал «Анализ…» на экране
            using var gate = new SemaphoreSlim(4);
            try
            {
                await Task.WhenAll(targets.Select(async it =>
                {
                    // The wait sits outside the try, so Release runs only for a slot that was
                    // actually acquired.
                    await gate.WaitAsync(ct).ConfigureAwait(true);
                    try
                    {
                        // Clears any status text left over from an earlier delete pass.
                        it.Status = "";
                        // ct тоже в фоновый проход: иначе отмена ждала бы, пока не обойдутся все мелкие кэши
                        var r = await Task.Run(() => Cleaner.Process(it, delete: false, ct));
                        it.Found = r.Found; it.Files = r.Files; it.Scanned = true;
                        Bar.Value += 1;
                        StatusText.Text = "Анализ: " + it.Name;
                        // Every group is refreshed after each item, so a group's total switches
                        // from "…" to a size when its last item finishes.
                        foreach (var g in _groups) g.Changed();
                    }
                    finally { gate.Release(); }
                }));
            }
            catch (OperationCanceledException) { /* отмена: просто показываем то, что успело */ }
            // This is reached after a cancellation too, so partial results stay on screen.
            SetBusy(false, "");
            UpdateTotal();
            var last = Cleaner.LastCleanup();
            StatusText.Text = "Анализ завершён. Двойной щелчок по строке — список файлов."
                + (last is (var t, var sz) ? $"  Последняя очистка: {Fmt.Date(t)}, {Fmt.Size(sz)}." : "");
            // Any awaiter of Ready is released once the first analysis has completed.
            _ready.TrySetResult();
        }
        else
        {
            // точка восстановления перед очисткой: удаление идёт напрямую, без точки пути назад не будет
            SaveSelectionIfNeeded();   // выбор пунктов нужен и если затем отменили в диалоге точки восстановления
            // A restore point is attempted only when the box is checked and the user is an
            // administrator.
            if (RestorePoint.IsChecked == true && Safety.IsAdmin)
            {
                StatusText.Text = "Создание точки восстановления…";
                Bar.IsIndeterminate = true;
                var (rpOk, rpDetail) = await Task.Run(Integration.CreateRestorePoint);
                Bar.IsIndeterminate = false;
                // If creation failed and the user declines to continue, the pass ends with nothing
                // deleted and the busy state is cleared.
                if (!rpOk && !Dialog.Confirm(Window.GetWindow(this), "Точку восстановления создать не удалось",
                    rpDetail + "\n\nВозможно, защита системы выключена. Продолжить очистку без неё?",
                    "Продолжить", false, "Отмена"))
                {
                    SetBusy(false, "");
                    UpdateTotal();
                    StatusText.Text = "Очистка отменена.";
                    return;
                }
            }
            bool schedule = RebootLocked.IsChecked == true;
            long removedTotal = 0, lockedTotal = 0;
            int scheduledTotal = 0;
            // FreeOnSystem returns 0 on error, so the summary can show 0 for either value.
            long freeBefore = FreeOnSystem();
            var parts = new List<(string, long)>();   // что именно и сколько освободили — для журнала
            foreach (var it in targets)
            {
                // Cancellation is checked between items; the item being processed also receives
                // ct.
                if (ct.IsCancellationRequested) break;
                StatusText.Text = "Очистка: " + it.Name;
                var r = await Task.Run(() => Cleaner.Process(it, true, ct, schedule));
                removedTotal += r.Removed;
                lockedTotal += r.LockedBytes;
                scheduledTotal += r.Scheduled;
                parts.Add((it.Name, r.Removed));
                // The shown remainder is Found minus Removed, clamped at zero. For example, 300 MB
                // found with 250 MB removed shows 50 MB, and removing more than was found shows 0.
                long leftFound = Math.Max(0, r.Found - r.Removed);
                it.Found = leftFound; it.Files = 0;
                // With no locked files, the status shows the removed size, or nothing if nothing
                // was removed. With locked files, it shows the count left for reboot when any were
                // scheduled, otherwise the locked count and size.
                it.Status = r.Locked == 0 ? (r.Removed > 0 ? "удалено " + Fmt.Size(r.Removed) : "")
                    : r.Scheduled > 0 ? $"удалено {Fmt.Size(r.Removed)}, ещё {r.Scheduled} файлов — при перезагрузке"
                    : $"удалено {Fmt.Size(r.Removed)}, занято: {r.Locked} ({Fmt.Size(r.LockedBytes)})";
                Bar.Value += 1;
                foreach (var g in _groups) g.Changed();
            }
            SetBusy(false, "");
            UpdateTotal();
            // The log gets the totals reached so far, even when the loop stopped early.
            Cleaner.LogCleanup(removedTotal, parts);
            // итог показываем и по свободному месту на системном диске
            long freeAfter = FreeOnSystem();
            string sysDrive = Dirs.SystemDrive.TrimEnd('\\');
            // Scheduled files take priority in the suffix; otherwise skipped locked files are
            // mentioned only above 1 MiB (1,048,576 bytes).
            StatusText.Text = $"Очищено {Fmt.Size(removedTotal)}. Свободно на {sysDrive} {Fmt.Size(freeBefore)} → {Fmt.Size(freeAfter)}."
                + (scheduledTotal > 0 ? $" {scheduledTotal} занятых файлов удалятся при перезагрузке." :
                   lockedTotal > 1024 * 1024 ? $" Занятые файлы ({Fmt.Size(lockedTotal)}) пропущены — закройте программы и повторите." : "");
            MainWindow.Instance?.RefreshDrives();
            CheckLowSpace();
        }
    }

    // двойной щелчок по пункту — список файлов, которые будут удалены
    async void Item_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Reacts only to a double click on an element whose DataContext is a cleanup item.
        if (e.ClickCount != 2 || sender is not FrameworkElement { DataContext: CleanItem it }) return;
        // The recycle bin item opens the shell folder instead of a file list.
        if (it.Id == "recycle") { Shell.Open("shell:RecycleBinFolder"); return; }
        if (it.Roots.Count == 0) { StatusText.Text = it.Name + ": папок не найдено."; return; }
        StatusText.Text = "Сбор списка файлов…";
        // Collects at most 500 files; the header compares this count with the item's Files value
        // from the last scan.
        var files = await Task.Run(() => Cleaner.Preview(it, 500));
        StatusText.Text = "";
        var rows = files.Select(f => new PreviewRow(f.Name, f.DirectoryName ?? "", f.Length, f.LastWriteTime)).ToList();
        // The header lists up to three root folders and adds "…" when there are more.
        ListWindow.Show(Window.GetWindow(this), it.Name,
            $"Показаны {rows.Count} самых крупных из {Fmt.Count(it.Files)} файлов. Папки: {string.Join(", ", it.Roots.Take(3))}{(it.Roots.Count > 3 ? "…" : "")}",
            rows,
            new ListWindow.Column[]
            {
                new ListWindow.Column("Файл", "Name") { Middle = false },
                new ListWindow.Column("Папка", "Folder") { Middle = false },
                new ListWindow.Column("Изменён", "DateText", 100) { Middle = false },
                new ListWindow.Column("Размер", "SizeText", 80)
            },
            "Открыть папку",
            o => { if (o is PreviewRow r) Shell.Reveal(System.IO.Path.Combine(r.Folder, r.Name)); else Shell.Open(it.Roots[0]); });
    }

    /// <summary>
    /// Returns 0 for any failure to read the system drive.
    /// </summary>
    static long FreeOnSystem()
    {
        try { return new System.IO.DriveInfo(Dirs.SystemDrive).AvailableFreeSpace; }
        catch { return 0; }
    }

    void Rescan_Click(object sender, RoutedEventArgs e) => _ = Scan(false);

    void Clean_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no item is selected, so no empty confirmation dialog appears.
        var sel = _items.Where(i => i.On).ToList();
        if (sel.Count == 0) return;
        long bytes = sel.Sum(i => i.Found);
        // Including the recycle bin switches the dialog to the irreversible warning and passes the
        // risk flag to Confirm.
        bool risk = sel.Any(i => i.Id == "recycle");
        string list = string.Join("\n", sel.Select(i => $"{i.Group} / {i.Name}: {i.SizeText}"));
        string tail = risk ? "\n\nВнимание: корзина очищается безвозвратно." : "\n\nЛичные файлы не затрагиваются.";
        if (!Dialog.Confirm(Window.GetWindow(this), "Удалить " + Fmt.Size(bytes) + "?", list + tail, "Очистить", risk, "Отмена"))
            return;
        // The delete pass calls Plan again and rereads the selected items before deleting.
        _ = Scan(true);
    }

    /// <summary>
    /// Row type for the file list; the column definitions bind to Name, Folder, DateText and
    /// SizeText by name.
    /// </summary>
    public sealed record PreviewRow(string Name, string Folder, long Size, DateTime Modified)
    {
        public string SizeText => Fmt.Size(Size);
        public string DateText => Fmt.Date(Modified);
    }
}
