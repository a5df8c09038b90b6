/*
 * Runs the security scans of this page and shows their results in one grid shared by several tabs.
 * Scan drives the whole check on worker threads with one AMSI scanner, keeps each category in its
 * own list, and copies the worst entries into the observable _found list behind the Found tab.
 * ShowTab swaps the grid source, the action buttons and the empty-state text to match the selected
 * tab, and it starts or stops the network loop. The _busy flag, set through SetBusy, keeps a file
 * scan and a Defender scan from running at once. Both share _cts, so Stop cancels whichever one is
 * running.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Metla.Core;

namespace Metla.Pages;

public partial class ProtectPage : UserControl, IPage, IRefreshable, IHideable, IBusy
{
    /// <summary>
    /// Completed by the first Scan to finish, whether it succeeded, failed or was stopped.
    /// TrySetResult turns later completions into no-ops, so Ready never changes after that.
    /// </summary>
    private readonly TaskCompletionSource _ready = new();

    public Task Ready => _ready.Task;

    public bool IsBusy => _busy;

    /// <summary>
    /// Only the Found tab's source is observable, so rows appear as Scan adds them. The
    /// per-category lists below are plain and show up only when ShowTab rebinds the grid.
    /// </summary>
    private readonly ObservableCollection<Threat> _found = new();

    private bool _busy;
    private bool _statusLoaded;
    /// <summary>
    /// Set at the start of the first scan. It lets the empty-state text tell "not scanned yet"
    /// apart from "nothing found".
    /// </summary>
    private bool _scanned;
    /// <summary>
    /// Shared by Scan and RunDefender. Because _busy keeps them from overlapping, Stop_Click
    /// cancels whichever of the two is running.
    /// </summary>
    private CancellationTokenSource? _cts;
    private List<Threat> _autoruns = new();
    private List<Threat> _hosts = new();
    private List<Threat> _processes = new();
    private List<Threat> _system = new();

    /// <summary>
    /// Network findings from the last full scan. A failing network check leaves this list empty
    /// instead of ending the scan.
    /// </summary>
    private List<Threat> _netThreats = new();

    public ProtectPage()
    {
        InitializeComponent();
        ThreatGrid.ItemsSource = _found;
        // _net is declared in the other part of the class with an initializer, so it already holds
        // a collection when the constructor body runs.
        NetGrid.ItemsSource = _net;

        // Сначала по риску, потом по объёму трафика.
        if (CollectionViewSource.GetDefaultView(_net) is ListCollectionView view)
        {
            view.SortDescriptions.Add(new("Risk", System.ComponentModel.ListSortDirection.Descending));
            view.SortDescriptions.Add(new("Total", System.ComponentModel.ListSortDirection.Descending));
            // Live sorting re-sorts rows as the listed properties change on existing rows. This
            // matters because MergeNet updates rows in place instead of replacing them.
            view.IsLiveSorting = true;
            foreach (var p in new[] { "Risk", "Rate", "Received", "Sent", "Total", "Connections", "Name" })
                view.LiveSortingProperties.Add(p);
        }

        // Called directly here because Tab_Checked ignores events until the control is loaded.
        ShowTab();
    }

    // Пути файлов из автозагрузки и служб.
    private HashSet<string> AutostartPaths() =>
        _autoruns.Where(t => t.Path.Length > 0)
                 .Select(t => t.Path)
                 .ToHashSet(StringComparer.OrdinalIgnoreCase);

    public void Shown()
    {
        // Defender status is read on the first show only. Later updates come from RunDefender.
        if (!_statusLoaded)
        {
            _statusLoaded = true;
            _ = LoadDefender();
        }
        // When App.Snapshot is set, the first show also starts a full scan on its own.
        if (App.Snapshot && !_scanned) _ = Scan(null);
        // Resumes the network loop that Hidden stopped, if the Net tab is still selected.
        if (TabNet.IsChecked == true) StartNet();
    }

    public void Hidden()
    {
        StopNet();
    }

    // ---------- состояние Защитника ----------

    private void Dot(string key)
    {
        // A resource reference rather than a fixed brush, so the dot follows the named resource if
        // it changes later.
        DefDot.SetResourceReference(System.Windows.Shapes.Ellipse.FillProperty, key);
    }

    private async Task LoadDefender()
    {
        // The query runs off the UI thread. The await resumes on the dispatcher, so the control
        // updates below are made on the UI thread.
        var st = await Task.Run(Protection.Defender);

        // An error without Ok is shown as "no answer" rather than "off". An error together with Ok
        // falls through to the normal display.
        if (!string.IsNullOrEmpty(st.Error) && !st.Ok)
        {
            // Возможно, установлен другой антивирус. Сообщаем без тревоги.
            Dot("Warn");
            DefTitle.Text = "Защитник: нет ответа";
            DefDetail.Text = "";
            DefTitle.ToolTip = "Возможно, установлен другой антивирус. Проверка через AMSI работает и с ним.";
            return;
        }

        // Signatures count as fresh when they are less than 3 days old: 2.9 days passes, 3.0 does
        // not. A missing date is never fresh.
        bool freshBases = st.Signatures is { } s && (DateTime.Now - s).TotalDays < 3;

        // Good needs Defender on, real-time protection on and fresh signatures. Defender on with
        // either of the other two missing gives Warn, and Defender off gives Bad.
        Dot(st.Ok && st.RealTime && freshBases ? "Good" : st.Ok ? "Warn" : "Bad");

        DefTitle.Text = !st.Ok ? "Защитник: выключен"
                      : !st.RealTime ? "Защитник: защита в реальном времени выключена"
                      : "Защитник: включён";
        DefDetail.Text = "базы " + Fmt.Date(st.Signatures) + (freshBases ? "" : " (устарели)");

        var tip = new List<string>();
        if (st.LastQuick is { } q) tip.Add("Быстрая проверка: " + Fmt.Date(q));
        if (st.LastFull is { } f) tip.Add("Полная проверка: " + Fmt.Date(f));
        DefDetail.ToolTip = tip.Count > 0 ? string.Join("\n", tip) : null;
    }

    // ---------- проверка ----------

    private void Scan_Click(object sender, RoutedEventArgs e) => _ = Scan(null);

    /// <summary>
    /// Starts a full scan. While a scan is running, the call does nothing because Scan returns
    /// early.
    /// </summary>
    public void RefreshPage() => _ = Scan(null);

    public void ScanPaths(IReadOnlyList<string> paths)
    {
        // Unlike the silent early return in Scan, an outside caller gets a visible message when a
        // check is already running.
        if (_busy) { StatusText.Text = "Дождитесь окончания текущей проверки."; return; }
        _ = Scan(paths);
    }

    private void ScanFolder_Click(object sender, RoutedEventArgs e)
    {
        if (FolderPicker.Pick(Window.GetWindow(this), "Какую папку проверить?") is { } folder)
            _ = Scan(new[] { folder });
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Disables every button that could start another check while one runs. Stop can be used
        // only during that time.
        DefQuick.IsEnabled = DefFull.IsEnabled = ScanButton.IsEnabled = FolderButton.IsEnabled = !busy;
        StopButton.IsEnabled = busy;
        Bar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // The bar stays indeterminate until the first file-progress report gives it a real value.
        if (busy) Bar.IsIndeterminate = true;
    }

    private async Task Scan(IReadOnlyList<string>? paths)
    {
        // Ignored silently while any scan or Defender run is in progress.
        if (_busy) return;
        SetBusy(true);
        _scanned = true;
        _cts = new();
        var ct = _cts.Token;

        // Results from the previous run are cleared and the Found tab is brought forward before
        // any work starts.
        _found.Clear();
        TabFound.IsChecked = true;
        ShowTab();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        int filesChecked = 0;

        try
        {
            // One AMSI scanner serves every check of this run. It is disposed when the block ends,
            // before finally runs.
            using (var amsi = new AmsiScanner())
            {
                StatusText.Text = amsi.Available
                    ? ""
                    : "AMSI недоступен: проверяются только подписи и расположение файлов.";

                // Progress<T> captures the UI context where it is created, so both callbacks run
                // on the UI thread while the checks run on worker threads.
                var report = new Progress<string>(s => InfoText.Text = s);

                var p = new Progress<(int Done, int Total, string File)>(v =>
                {
                    Bar.IsIndeterminate = false;
                    // Math.Max keeps the maximum at least 1. With Total 0 the bar gets maximum 1
                    // and value 0, never a zero range.
                    Bar.Maximum = Math.Max(1, v.Total);
                    Bar.Value = v.Done;
                    // Keeps the total from the latest delivered report, which is the file count
                    // shown in the final summary.
                    filesChecked = v.Total;
                    InfoText.Text = $"Файлы: {v.Done} / {v.Total}  {v.File}";
                });

                List<Threat> files;
                if (paths is not null)
                {
                    InfoText.Text = "Сбор файлов: " + string.Join(", ", paths.Take(3));
                    // A path scan checks only the given items. The category lists keep the data
                    // from the previous full scan.
                    files = await Task.Run(() => Protection.ScanPaths(paths, amsi, p, ct));
                }
                else
                {
                    var autoruns = await Task.Run(() => Protection.Autoruns(amsi, report, ct));
                    var services = await Task.Run(() => Protection.Services(amsi, report, ct));
                    // Autoruns and services form one list for the Autorun tab, ordered by risk
                    // from highest, then by kind and then by title.
                    _autoruns = autoruns.Concat(services)
                                        .OrderByDescending(t => t.Risk).ThenBy(t => t.Kind).ThenBy(t => t.Title).ToList();
                    _processes = await Task.Run(() => Protection.Processes(amsi, report, ct));
                    _system = await Task.Run(() => Protection.SystemChecks(report));
                    _hosts = await Task.Run(Protection.CheckHosts);

                    // Taken after the autorun list is rebuilt, so the network check sees this
                    // run's autostart paths.
                    var autostart = AutostartPaths();

                    try
                    {
                        // The network check here always covers 7 days, whatever period is selected
                        // on the Net tab.
                        _netThreats = await Task.Run(() => NetMonitor.Scan(report, out _, 7, autostart));
                    }
                    catch
                    {
                        _netThreats = new List<Threat>();
                    }

                    files = await Task.Run(() => Protection.ScanFiles(amsi, p, ct));
                }

                // A full scan gathers every category. A path scan reports only its files.
                IEnumerable<Threat> results = paths is null
                    ? _autoruns.Concat(_processes).Concat(_system).Concat(_hosts).Concat(_netThreats).Concat(files)
                    : files;

                // A full scan lists only Suspicious or worse, to keep the Found tab short. A
                // chosen folder also shows entries rated Unknown and above.
                var minRisk = paths is null ? Risk.Suspicious : Risk.Unknown;
                var shown = results.Where(t => t.Risk >= minRisk).OrderByDescending(t => t.Risk);

                foreach (var t in shown)
                    _found.Add(t);

                int danger = _found.Count(t => t.Risk == Risk.Danger);
                int suspicious = _found.Count(t => t.Risk == Risk.Suspicious);

                string what = paths is null
                    ? $"автозагрузка и службы: {_autoruns.Count}, процессов: {_processes.Count}, файлов: {filesChecked}"
                    : $"{(paths.Count == 1 ? paths[0] : paths.Count + " объектов")}, файлов: {filesChecked}";

                // A stopped run still reports what was collected before the stop, marked as
                // incomplete.
                string note = ct.IsCancellationRequested ? " Проверка остановлена, результат неполный." : "";
                InfoText.Text = (danger + suspicious != 0 ? $"Опасных: {danger}, подозрительных: {suspicious}. " : "Угроз не найдено. ")
                                + $"Проверено — {what}, {sw.Elapsed.TotalSeconds:0} с.{note}";

                if (danger + suspicious > 0)
                    StatusText.Text = "Подозрительное не обязательно вредное — смотрите колонку «Причина». Для второго мнения есть кнопка VirusTotal.";
            }
        }
        catch (Exception ex)
        {
            // Any exception from a check ends up here, including one raised by cancellation. Rows
            // already added to _found stay in the list.
            InfoText.Text = "Ошибка проверки: " + ex.Message;
        }
        finally
        {
            // Runs on every exit path. It re-enables the buttons, refreshes the current tab and
            // completes Ready.
            SetBusy(false);
            ShowTab();
            _ready.TrySetResult();
        }
    }

    /// <summary>
    /// Checked events raised before the control is loaded are ignored. The constructor shows the
    /// first tab itself.
    /// </summary>
    private void Tab_Checked(object sender, RoutedEventArgs e) { if (IsLoaded) ShowTab(); }

    private void ShowTab()
    {
        // Guards calls made before InitializeComponent has created the named elements.
        if (ThreatGrid == null) return;

        bool quarantineTab = TabQuarantine.IsChecked == true;
        bool netTab = TabNet.IsChecked == true;

        ThreatGrid.Visibility = quarantineTab || netTab ? Visibility.Collapsed : Visibility.Visible;
        QuarantineGrid.Visibility = quarantineTab ? Visibility.Visible : Visibility.Collapsed;
        NetPanel.Visibility = netTab ? Visibility.Visible : Visibility.Collapsed;

        ThreatActions.Visibility = quarantineTab || netTab ? Visibility.Collapsed : Visibility.Visible;
        QuarantineActions.Visibility = quarantineTab ? Visibility.Visible : Visibility.Collapsed;
        NetActions.Visibility = netTab ? Visibility.Visible : Visibility.Collapsed;

        // The Net tab has its own panel and empty-state text, so the method returns here. Every
        // other tab stops the network loop.
        if (netTab) { StartNet(); NetEmpty(); return; }
        StopNet();

        // Kill shows on Processes and Found, Enable only on the Autorun tab, and Disable on every
        // tab except Processes, System and hosts.
        KillButton.Visibility = TabProcess.IsChecked == true || TabFound.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
        EnableButton.Visibility = TabAutorun.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        DisableButton.Visibility = TabProcess.IsChecked == true || TabSystem.IsChecked == true || TabHosts.IsChecked == true
            ? Visibility.Collapsed : Visibility.Visible;

        string text = "";
        string wait = _busy ? "Идёт проверка…" : "Список появится после проверки.";

        // The quarantine list is read again on each call. This is how Restore and Delete refresh
        // the grid.
        if (quarantineTab)
        {
            var q = Quarantine.List();
            QuarantineGrid.ItemsSource = q;
            if (q.Count == 0) text = "Карантин пуст.";
        }
        else if (TabFound.IsChecked == true)
        {
            ThreatGrid.ItemsSource = _found;
            // Found has three states: never scanned, scan running with nothing found yet, and
            // finished with no threats.
            if (!_scanned) text = "Проверка ещё не запускалась. Нажмите «Проверить».";
            else if (_found.Count == 0) text = _busy ? "Идёт проверка…" : "Угроз не найдено.";
        }
        else if (TabAutorun.IsChecked == true) { ThreatGrid.ItemsSource = _autoruns; if (_autoruns.Count == 0) text = wait; }
        else if (TabProcess.IsChecked == true) { ThreatGrid.ItemsSource = _processes; if (_processes.Count == 0) text = wait; }
        else if (TabSystem.IsChecked == true)
        {
            ThreatGrid.ItemsSource = _system;
            if (_system.Count == 0) text = _scanned && !_busy ? "Перехватов, отключённой защиты и подменённых ярлыков не найдено." : wait;
        }
        else
        {
            // The final branch serves the hosts tab, the only one left. Its text stays at
            // "waiting" until a scan has finished.
            ThreatGrid.ItemsSource = _hosts;
            if (!_scanned || _busy) text = wait;
            else if (_hosts.Count == 0) text = "В файле hosts нет записей.";
        }

        EmptyText.Text = text;
        // EmptyText lies over the grid and is hidden when there is nothing to say.
        EmptyText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private List<Threat> Selected() =>
        ThreatGrid.SelectedItems.OfType<Threat>().ToList();

    private void Kill_Click(object sender, RoutedEventArgs e)
    {
        // Rows already handled (Done) are skipped, so a second click does not act twice on the
        // same entry.
        var sel = Selected().Where(t => t.CanKill && !t.Done).ToList();
        if (sel.Count == 0) { StatusText.Text = "Выделите процесс во вкладке «Процессы» или «Найдено»."; return; }

        string list = string.Join("\n", sel.Select(t => t.Title + "  —  " + t.Path));
        if (!Dialog.Confirm(Window.GetWindow(this), "Завершить процесс?", list + "\n\nНесохранённые данные в этих программах пропадут.", "Завершить", danger: true))
            return;

        var failed = new List<string>();
        foreach (var t in sel)
        {
            // Done is set only after a successful kill, so a failed row stays selectable for
            // another try.
            try { Protection.KillProcess(t.Pid, t.Path); t.Done = true; }
            catch (Exception ex) { failed.Add(t.Title + ": " + ex.Message); }
        }

        StatusText.Text = failed.Count == 0
            ? $"Завершено: {sel.Count}. Теперь файл можно отправить в карантин."
            : $"Не удалось завершить: {failed.Count}.";
        if (failed.Count > 0)
            Dialog.Info(Window.GetWindow(this), "Не всё получилось", string.Join("\n", failed) + "\n\nДля системных процессов нужны права администратора.");
    }

    private async void VirusTotal_Click(object sender, RoutedEventArgs e)
    {
        // Only the first selected row that has a file is looked up.
        var t = Selected().FirstOrDefault(x => x.HasFile);
        if (t is null) { StatusText.Text = "Выделите строку с существующим файлом."; return; }

        StatusText.Text = "Считаю SHA-256…";
        // Hashing runs off the UI thread because files can be large. Only the hash goes into the
        // address that is opened.
        var hash = await Task.Run(() => Protection.Sha256(t.Path));
        // Файл мог исчезнуть, пока считалась сумма.
        if (hash is null) { StatusText.Text = "Не удалось прочитать файл."; return; }

        StatusText.Text = "SHA-256: " + hash;
        Shell.Open("https://www.virustotal.com/gui/file/" + hash);
    }

    // Двойной щелчок открывает папку с файлом и выделяет его
    private void ThreatGrid_DoubleClick(object sender, MouseButtonEventArgs e) => Reveal_Click(sender, e);

    private void Reveal_Click(object sender, RoutedEventArgs e)
    {
        // Acts only on the first selected row.
        var t = Selected().FirstOrDefault();
        if (t is not null) Shell.Reveal(t.Path);
    }

    // В карантин уходит только то из выделенного, что можно переместить.
    private void Quarantine_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        // Handled rows are dropped first, so the message can tell "nothing selected" apart from
        // "selected but not movable".
        var sel = Selected().Where(t => !t.Done).ToList();
        var moving = sel.Where(t => t.CanQuarantine).ToList();
        if (moving.Count == 0)
        {
            StatusText.Text = sel.Count == 0
                ? "Выделите строки в списке."
                : "Эти записи нельзя переместить: файла нет, он в системной папке, или это запись hosts.";
            return;
        }

        var list = string.Join("\n", moving.Select(t => "·  " + t.Path));
        if (!Dialog.Confirm(window, $"Убрать в карантин {moving.Count} {Fmt.Plural(moving.Count, "файл", "файла", "файлов")}?", list + "\n\nФайлы перестанут запускаться. Если что-то сломается — верните их во вкладке «Карантин».", "В карантин", danger: true))
            return;

        int done = 0;
        var failed = new List<string>();
        foreach (var t in moving)
        {
            try
            {
                // Запись автозагрузки ссылается на файл: после переноса она указывает
                // в пустоту. Сначала отключаем источник, потом файл.
                if (t.Autorun is { Kind: "reg" or "file" })
                    Protection.DisableAutorun(t.Autorun, t.Command);

                // A file that is already gone still counts as done, because its autorun source was
                // dealt with above.
                if (File.Exists(t.Path))
                    Quarantine.Put(t.Path, t.Detail, false);

                // Done and the counter change only when every step above succeeded. A failed row
                // keeps its state for a retry.
                t.Done = true; done++;
            }
            catch (Exception ex) { failed.Add(t.Title + ": " + ex.Message); }
        }

        StatusText.Text = $"В карантине: {done}." + (failed.Count > 0 ? $" Не получилось: {failed.Count}." : "");
        if (failed.Count > 0)
            Dialog.Info(window, "Не всё получилось", string.Join("\n", failed)
                + "\n\nЗанятые файлы закройте или запустите Метлу от администратора.");
    }

    private void Disable_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        // Only rows that allow disabling and are not handled yet are taken.
        var sel = Selected().Where(t => t.CanDisable && !t.Done).ToList();
        if (sel.Count == 0)
        {
            // When nothing qualified but a scheduled task was selected, the user is sent to Task
            // Scheduler instead of being asked to select something.
            StatusText.Text = Selected().Any(t => t.Autorun?.Kind == "task")
                ? "Задачи планировщика отключаются в «Планировщике заданий» Windows."
                : "Выделите записи автозагрузки.";
            return;
        }

        string list = string.Join("\n", sel.Select(t => "·  " + t.Title));
        if (!Dialog.Confirm(window, "Убрать из автозагрузки?", list + "\n\nПрограммы останутся на компьютере, просто не будут стартовать вместе с Windows. Копия записей сохранится в папке Метлы.", "Убрать"))
            return;

        var failed = new List<string>();
        // The null-forgiving Autorun relies on every row that passes CanDisable carrying an
        // Autorun.
        foreach (var t in sel)
            try { Protection.DisableAutorun(t.Autorun!, t.Command); t.Done = true; }
            catch (Exception ex) { failed.Add(t.Title + ": " + ex.Message); }

        StatusText.Text = failed.Count == 0 ? $"Убрано из автозагрузки: {sel.Count}." : $"Не получилось: {failed.Count}.";
        if (failed.Count > 0) Dialog.Info(window, "Не всё получилось", string.Join("\n", failed));
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        var sel = QuarantineGrid.SelectedItems.OfType<QuarantineEntry>().ToList();
        if (sel.Count == 0) return;

        foreach (var q in sel)
        {
            // Each failure shows its own dialog, and the loop goes on with the next entry.
            try { Quarantine.Restore(q); }
            catch (Exception ex) { Dialog.Info(Window.GetWindow(this), "Не удалось вернуть", ex.Message); }
        }

        StatusText.Text = "Возвращено. Если это была программа из автозагрузки, добавьте её туда заново в её настройках.";
        ShowTab();
    }

    private void QDelete_Click(object sender, RoutedEventArgs e)
    {
        var sel = QuarantineGrid.SelectedItems.OfType<QuarantineEntry>().ToList();
        if (sel.Count == 0) return;

        if (!Dialog.Confirm(Window.GetWindow(this), "Удалить из карантина насовсем?", string.Join("\n", sel.Select(q => q.Original)), "Удалить", danger: true))
            return;

        // Delete failures are swallowed. ShowTab then reads the quarantine list again.
        foreach (var q in sel) { try { Quarantine.Delete(q); } catch { } }
        ShowTab();
    }

    // ---------- встроенный антивирус Windows ----------

    private void DefQuick_Click(object sender, RoutedEventArgs e) => _ = RunDefender(1);
    private void DefFull_Click(object sender, RoutedEventArgs e) => _ = RunDefender(2);

    /// <summary>
    /// type is 1 for the quick scan and 2 for the full one, as the two buttons pass them. Only the
    /// full scan asks for confirmation.
    /// </summary>
    private async Task RunDefender(int type)
    {
        if (_busy) return;

        var window = Window.GetWindow(this);
        if (type == 2 && !Dialog.Confirm(window, "Полная проверка Защитником",
            "Проверяется каждый файл на всех дисках. Это может занять час и больше, компьютер будет работать медленнее.", "Начать"))
            return;

        // If the Defender executable is missing, the method stops before touching the busy state
        // and shows the path it looked for.
        if (!File.Exists(Protection.DefenderPath))
        {
            Dialog.Info(window, "Защитник не найден", Protection.DefenderPath);
            return;
        }

        SetBusy(true);
        InfoText.Text = type == 1 ? "Быстрая проверка Защитником Windows…" : "Полная проверка Защитником Windows…";
        // Uses the shared token, so the Stop button also cancels a Defender run.
        _cts = new();

        try
        {
            // For exit codes other than 0 and 2, the last non-blank line of output is shown as the
            // reason.
            var (code, output) = await Protection.RunDefenderScan(type, _cts.Token);

            // Код 2 — он нашёл угрозы и уже вылечил или убрал. Это не ошибка.
            if (code == 0) InfoText.Text = "Защитник Windows: угроз не найдено.";
            else if (code == 2)
            {
                InfoText.Text = "Защитник нашёл угрозы и уже обезвредил их. Подробности — в журнале угроз.";
                Dialog.Info(window, "Защитник нашёл угрозы",
                    "Он обезвредил их сам. Откройте «журнал угроз», чтобы посмотреть, что это было.");
            }
            else InfoText.Text = $"Защитник завершился с кодом {code}. {output.Split('\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim()}";
        }
        catch (Exception ex) { InfoText.Text = "Не удалось запустить проверку: " + ex.Message; }
        finally
        {
            SetBusy(false);
            // Reloads the status, so the last-scan dates in the tooltip reflect this run.
            _ = LoadDefender();
        }
    }

    /// <summary>
    /// Opens Defender's threat history through its protocol address.
    /// </summary>
    private void DefHistory_Click(object sender, RoutedEventArgs e) => Shell.Open("windowsdefender://threathistory");

    private void Enable_Click(object sender, RoutedEventArgs e)
    {
        // Only rows that can be enabled and are not handled yet are taken.
        var sel = Selected().Where(t => t.CanEnable && !t.Done).ToList();
        if (sel.Count == 0) { StatusText.Text = "Выделите записи с типом «Отключено» во вкладке «Автозагрузка и службы»."; return; }

        var failed = new List<string>();
        foreach (var t in sel)
            try { Protection.EnableAutorun(t.Autorun!); t.Done = true; }
            catch (Exception ex) { failed.Add(t.Title + ": " + ex.Message); }

        StatusText.Text = failed.Count == 0 ? $"Включено обратно: {sel.Count}." : $"Не удалось: {failed.Count}.";
        if (failed.Count > 0) Dialog.Info(Window.GetWindow(this), "Не всё получилось", string.Join("\n", failed));
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Each tab exports its own data: the network rows, the quarantine list read afresh, or
        // whatever list the threat grid currently shows.
        if (TabNet.IsChecked == true)
        {
            // The network export leaves out the speed and total columns that the grid shows.
            var nsaved = Csv.Save(Window.GetWindow(this), "Сеть.csv",
                new[] { "Программа", "Файл", "Получено, байт", "Отправлено, байт", "Соединений", "Риск", "Подробности" },
                _net.Select(r => new[] { r.Name, r.Path, r.Received.ToString(), r.Sent.ToString(), r.Connections.ToString(),
                                         r.RiskText, r.Detail }));
            // A null result leaves the status line unchanged.
            if (nsaved is not null) StatusText.Text = "Сохранено: " + nsaved;
            return;
        }

        if (TabQuarantine.IsChecked == true)
        {
            var entries = Quarantine.List();
            var qsaved = Csv.Save(Window.GetWindow(this), "Карантин.csv",
                new[] { "Файл", "Исходный путь", "Причина", "Дата", "Размер, байт" },
                entries.Select(q => new[] { q.Name, q.Original, q.Reason, q.When.ToString("yyyy-MM-dd HH:mm"), q.Size.ToString() }));
            if (qsaved is not null) StatusText.Text = "Сохранено: " + qsaved;
            return;
        }

        // Every tab other than Net and Quarantine exports the list the threat grid is bound to at
        // that moment.
        if (ThreatGrid.ItemsSource is not IEnumerable<Threat> items) return;
        var saved = Csv.Save(Window.GetWindow(this), "Проверка.csv",
            new[] { "Оценка", "Тип", "Имя", "Причина", "Файл", "Команда", "Издатель" },
            items.Select(t => new[] { t.RiskText, t.Kind, t.Title, t.Detail, t.Path, t.Command, t.Publisher }));
        if (saved is not null) StatusText.Text = "Сохранено: " + saved;
    }
}
