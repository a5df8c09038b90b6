/*
 * Lists installed programs in a grid with filters, and fills in missing folder sizes after the
 * list is shown. Load reads the program list and last-run data on a background task, with the
 * progress bar showing each lookup. It then wraps _all in a view that Matches filters and sorts by
 * SortDays, newest-unused first. The period, drive, search and component controls change the
 * filter fields and call Refresh, which re-filters and recounts totals. _loading stops two loads
 * from overlapping, and _loaded stops Shown from reloading once a load has succeeded.
 */
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Metla.Core;

namespace Metla.Pages;

public partial class ProgramsPage : IPage, IRefreshable
{
    /// <summary>
    /// Replaced whole on each load; the view wraps this exact list, so a new view is built with it.
    /// </summary>
    List<InstalledProgram> _all = new();
    private ListCollectionView? _view;
    /// <summary>
    /// 0 shows all, -1 shows only rows with no run data, and any other value is the minimum number
    /// of idle days; 90 matches the chip checked by default.
    /// </summary>
    private int _filter = 90;
    private bool _loading, _loaded;

    /// <summary>
    /// Completes at most once; TrySetResult lets later reloads pass without throwing.
    /// </summary>
    private readonly TaskCompletionSource _ready = new();

    /// <summary>Готова, когда список загружен и виден.</summary>
    public Task Ready => _ready.Task;

    public ProgramsPage() => InitializeComponent();

    /// <summary>
    /// Load is not awaited; its own catch puts errors into InfoText.
    /// </summary>
    public void Shown() { if (!_loaded && !_loading) Load(); }

    private async Task Load()
    {
        _loading = true;
        Bar.Visibility = Visibility.Visible;
        Bar.IsIndeterminate = true;
        InfoText.Text = "Чтение реестра и истории запусков…";

        try
        {
            // Тяжёлое (реестр, запуски) — в фоне, со шкалой прогресса.
            var progress = new Progress<(int DoneLookups, int TotalLookups, string Name)>(p =>
            {
                // Progress was created on the UI thread, so this callback runs there and may touch
                // controls; Math.Max keeps Maximum at least 1 when there are no lookups.
                Bar.IsIndeterminate = false;
                Bar.Maximum = Math.Max(1, p.TotalLookups);
                Bar.Value = p.DoneLookups;
                InfoText.Text = "Поиск запусков: " + p.Name;
            });
            var (all, stats) = await Task.Run(() =>
            {
                var programs = Programs.List();
                var usage = Programs.FillLastUsed(programs, progress);
                return (programs, usage);
            });

            _all = all;
            // The view exists before _loaded is set, so UpdateInfo and Export see a full list.
            _view = new ListCollectionView(_all) { Filter = Matches };
            _view.SortDescriptions.Add(new SortDescription("SortDays", ListSortDirection.Descending));
            Grid.ItemsSource = _view;
            _loaded = true;
            SourcesText.Text = Sources(stats);
            UpdateInfo();
            // Ready completes here, before folder sizes are counted, so size totals may still grow
            // afterwards.
            _ready.TrySetResult();

            BuildDriveChips();

            // Для записей вида «Steam App …» размер берём из Steam.
            foreach (var p in _all.Where(p => p.Size == 0 && p.RegKey.StartsWith("Steam App ", StringComparison.OrdinalIgnoreCase)))
                if (Programs.SteamSizes.TryGetValue(p.RegKey[10..].Trim(), out var sz)) p.Size = sz;

            // Папки считаются в фоне с шкалой прогресса — окно не подвисает.
            var missing = _all.Where(p => p.Size == 0 && p.FolderKey != null).GroupBy(p => p.FolderKey!).ToList();
            // Programs sharing a FolderKey form one group, so a shared folder is walked once.
            Bar.IsIndeterminate = false;
            Bar.Maximum = Math.Max(1, missing.Count);
            Bar.Value = 0;
            int done = 0;
            // Caps folder walks at three at a time.
            var gate = new SemaphoreSlim(3); // считаем по 3 папки одновременно
            try
            {
                await Task.WhenAll(missing.Select(async g =>
                {
                    await gate.WaitAsync();
                    try
                    {
                        // Folders recorded in stats.Nested for this key are passed as the skip
                        // set, and an empty set is passed when there are none.
                        var skip = stats.Nested.TryGetValue(g.Key, out var nested) ? nested : new();
                        var folder = g.First().Folder!;
                        var sz = await Task.Run(() => Walk.Size(folder, skip));
                        // Every program in the group gets the same size; UpdateInfo counts it once
                        // per folder.
                        foreach (var p in g) p.Size = sz;
                    }
                    finally
                    {
                        gate.Release();
                        // This runs after an await that resumes on the UI thread, so ++done and
                        // the control updates do not race.
                        Bar.Value = ++done;
                        InfoText.Text = $"Подсчёт размеров папок: {done} / {missing.Count}";
                    }
                }));
                // Replaces the last progress text with the final counts once every walk has
                // finished.
                UpdateInfo();
            }
            finally { gate.Dispose(); }
        }
        catch (Exception ex) { InfoText.Text = "Ошибка чтения списка программ: " + ex.Message; }
        finally
        {
            // Runs on failure too; _loaded stays false then, so the next Shown tries again.
            _loading = false;
            Bar.Visibility = Visibility.Hidden;
        }
    }

    /// <summary>
    /// Steam and Windows history are always listed; BAM appears only when it found entries, and a
    /// zero Prefetch count is shown as needing admin rights.
    /// </summary>
    private static string Sources(UsageStats s)
    {
        var parts = new List<string>
        {
            $"Steam ({s.Steam})",
            $"история Windows ({s.UserAssist})",
        };
        if (s.Bam > 0) parts.Add($"BAM ({s.Bam})");
        parts.Add(s.Prefetch > 0 ? $"Prefetch ({s.Prefetch})" : "Prefetch (нужны права администратора)");
        if (s.ATime) parts.Add("время доступа к файлам" + (s.ATimeIgnored > 0 ? $", отброшено искажённых: {s.ATimeIgnored}" : ""));
        return "Источники: " + string.Join(", ", parts);
    }

    // ------------------ фильтры ------------------
    private void BuildDriveChips()
    {
        DriveChips.Children.Clear();
        // "—" marks programs with no known folder and gets its own chip below, not a drive chip.
        var drives = _all.Select(p => p.Drive).Where(d => d != "—").Distinct().OrderBy(d => d).ToList();
        // Each chip is checked if it matches the current _drive, so a reload keeps the user's
        // drive choice.
        Chip("все", "", _drive == "");
        foreach (var d in drives) Chip($"{d} ({_all.Count(p => p.Drive == d)})", d, _drive == d);
        if (_all.Any(p => p.Drive == "—")) Chip("папка неизвестна", "—", _drive == "—");
        Loc.Apply(DriveChips);
    }

    // фильтр по диску: "" — все, иначе буква диска, "—" — папка неизвестна
    private string _drive = "";

    private void Chip(string label, string tag, bool check)
    {
        var b = new RadioButton { Content = label, Tag = tag, GroupName = "pdrive", IsChecked = check, Style = (Style)FindResource("Chip") };
        // The handler is attached after IsChecked is set, so creating a checked chip does not fire
        // a Refresh.
        b.Checked += (s, _) => { _drive = (string)((RadioButton)s).Tag!; Refresh(); };
        DriveChips.Children.Add(b);
    }

    /// <summary>
    /// Checks run in this order: drive, components, name or publisher search, then the idle period.
    /// Example with _filter 90: a program installed 10 days ago is hidden even if Days is 200, and
    /// a program with Days null is hidden unless _filter is -1.
    /// </summary>
    private bool Matches(object o)
    {
        if (o is not InstalledProgram p) return false;
        if (_drive.Length > 0 && p.Drive != _drive) return false;
        if (p.IsComponent && ShowComponents.IsChecked != true) return false;
        var q = Search.Text.Trim();
        if (q.Length > 0 && !p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                         && !p.Publisher.Contains(q, StringComparison.OrdinalIgnoreCase)) return false;
        if (_filter == 0) return true;
        if (_filter == -1) return p.Days == null;
        if (p.Installed is { } inst && (DateTime.Now - inst).TotalDays < _filter) return false; // установлена недавно
        return p.Days is int d && d >= _filter;
    }

    private void UpdateInfo()
    {
        if (_view is null) return;
        var rows = _view.Cast<InstalledProgram>().ToList();
        // Keys by FolderKey, or by Name when there is no folder; two rows in one 500 MB folder add
        // 500 MB, not 1000.
        var size = rows.GroupBy(p => p.FolderKey ?? p.Name).Sum(g => g.First().Size); // на папку считаем один раз
        InfoText.Text = $"Показано: {rows.Count} из {_all.Count}, размер ≈ {Fmt.Size(size)}";
    }

    private void Refresh()
    {
        _view?.Refresh();
        UpdateInfo();
    }

    private void Filter_Checked(object sender, RoutedEventArgs e)
    {
        // Refresh waits until the control is loaded, because the default chip's Checked can fire
        // inside InitializeComponent.
        if (sender is RadioButton rb && rb.Tag is string t) _filter = int.Parse(t);
        if (IsLoaded) Refresh();
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e) => Refresh();
    private void ShowComponents_Click(object sender, RoutedEventArgs e) => Refresh();

    public void RefreshPage() => Reload_Click(this, new());
    /// <summary>
    /// Ignored while a load is running; clearing _loaded lets Load run again.
    /// </summary>
    private void Reload_Click(object sender, RoutedEventArgs e) { if (!_loading) { _loaded = false; Load(); } }

    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => OpenFolder_Click(sender, e);

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not InstalledProgram p) return;
        // The folder must still exist on disk; otherwise the dialog appears.
        if (p.Folder is not null && Directory.Exists(p.Folder)) { Shell.Open(p.Folder); return; }
        Dialog.Info(Window.GetWindow(this)!, p.Name, "Программа не сообщила, где она установлена.");
    }

    private void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this)!;
        if (Grid.SelectedItem is not InstalledProgram p) { MainWindow.Status("Выберите программу в списке."); return; }
        var body = $"Последний запуск: {Fmt.DaysAgo(p.Days)}.\nРазмер: {(p.Size > 0 ? Fmt.Size(p.Size) : "неизвестен")}.\nПапка: {p.Folder ?? "—"}";
        if (p.IsComponent)
            body += "\n\n" + "Это библиотека или драйвер. Ими пользуются другие программы и игры (например, Visual C++ и Java нужны играм и Minecraft). Удаляйте, только если точно знаете зачем.";
        body += "\n\n" + "Запустится деинсталлятор самой программы — дальше следуйте его шагам.";
        // Choosing cancel returns before anything runs.
        if (!Dialog.Confirm(win, "Удалить " + p.Name + "?", body, "Удалить", true, "Отмена")) return;
        try
        {
            // A false result is reported as cancelled; an exception shows a dialog that points to
            // the system Apps settings.
            if (Programs.RunUninstaller(p.Uninstall))
                MainWindow.Status("Запущен деинсталлятор: " + p.Name + ". После удаления нажмите «Обновить».");
            else
                MainWindow.Status("Удаление отменено.");
        }
        catch (Exception ex) { Dialog.Info(win, "Не получилось запустить деинсталлятор", ex.Message + "\n\nПопробуйте удалить через «Параметры → Приложения»."); }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_view is null) return;
        // Exports only the rows that pass the current filters, in view order; size is in whole MB
        // by integer division, so 1,572,864 bytes becomes 1.
        var rows = _view.Cast<InstalledProgram>()
            .Select(p => new[] { p.Name, p.Version, p.Publisher, p.Drive, p.Folder ?? "", p.LastUsed?.ToString("yyyy-MM-dd") ?? "",
                                 p.Days?.ToString() ?? "", p.Size > 0 ? (p.Size / 1024 / 1024).ToString() : "", p.Installed?.ToString("yyyy-MM-dd") ?? "", p.Source });
        var saved = Csv.Save(Window.GetWindow(this)!, "Программы.csv", new[] { "Программа", "Версия", "Издатель",
            "Диск", "Папка", "Последний запуск", "Дней", "Размер, МБ", "Установлена", "Источник даты" }, rows);
        // A null result leaves the status line unchanged.
        if (saved != null) MainWindow.Status("Сохранено: " + saved);
    }
}
