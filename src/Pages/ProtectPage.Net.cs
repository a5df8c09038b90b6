/*
 * Drives the Net tab. A two-second timer calls NetTick, which collects traffic history, live
 * connections, firewall-blocked paths and, with administrator rights, per-process ETW byte
 * counters. It builds rows on a worker thread and merges them into the observable _net list.
 * StartNet and StopNet tie the timer and the ETW session to the tab being shown, through ShowTab,
 * Shown and Hidden. Firewall writes block or unblock rules for the selected programs into one
 * netsh script, then reads the firewall state again to count what took effect.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Metla.Core;

namespace Metla.Pages;

public partial class ProtectPage
{
    // ---------------- Сеть ----------------

    private readonly ObservableCollection<NetRow> _net = new();
    /// <summary>
    /// Created in StartNet the first time and reused after that. Background priority lets input and
    /// rendering go first.
    /// </summary>
    private DispatcherTimer? _netTimer;
    private EtwNetwork? _etw;
    /// <summary>
    /// Per-process byte totals from the previous ETW sample. Null means the next sample has no
    /// baseline and yields no speeds.
    /// </summary>
    private Dictionary<int, (long Sent, long Recv)>? _etwPrev;
    private DateTime _etwPrevAt;

    /// <summary>
    /// Cached history for the current period plus a separate list for today. NetTick reloads them
    /// at most every five minutes unless a reload is forced.
    /// </summary>
    private List<AppUsage>? _history;
    private List<AppUsage>? _historyToday;
    private string? _historyError;
    private int _historyDays;
    private DateTime _historyAt;
    /// <summary>
    /// Adapter byte totals from the previous tick, used to compute the overall speed.
    /// </summary>
    private (long In, long Out) _ifPrev;
    private DateTime _ifPrevAt;
    /// <summary>
    /// Program paths the firewall currently blocks, compared case-insensitively.
    /// </summary>
    private HashSet<string> _blocked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps timer ticks from overlapping a NetTick that is still waiting on its worker.
    /// </summary>
    private bool _netBusy;
    private bool _netLoaded;

    /// <summary>
    /// Falls back to 7 days when neither Today nor 30 is checked, which matches the default radio
    /// button.
    /// </summary>
    private int NetDays => PerToday.IsChecked == true ? 1 : Per30.IsChecked == true ? 30 : 7;

    // Цикл включается только на вкладке «Сеть».

    private void StartNet()
    {
        // The timer is built only on the first call. Later calls just start it again.
        if (_netTimer is null)
        {
            _netTimer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
            _netTimer.Tick += (_, _) => _ = NetTick();
        }

        // Скорость каждой программы ETW даёт только администратору.
        bool admin = Safety.IsAdmin;
        AdminHint.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;
        // An ETW session starts only with administrator rights and only if none exists. A session
        // that fails to start is disposed, so the next StartNet tries again.
        if (admin && _etw is null)
        {
            _etw = new EtwNetwork();
            if (!_etw.Start())
            {
                StatusText.Text = Loc.T("Не удалось включить замер скорости программ") + ": " + _etw.Error;
                _etw.Dispose();
                _etw = null;
            }
            // Clearing the baseline makes the first tick of a new session skip speeds instead of
            // comparing against counters from an older session.
            _etwPrev = null;
        }
        // The speed column is shown only while an ETW session exists.
        RateColumn.Visibility = _etw is not null ? Visibility.Visible : Visibility.Collapsed;

        // The timer runs only with automatic refresh on, but one tick starts right away so data
        // appears without waiting two seconds.
        if (NetAuto.IsChecked == true) _netTimer.Start();
        _ = NetTick();
    }

    private void StopNet()
    {
        _netTimer?.Stop();
        // Leaving the tab ends per-process measuring until StartNet runs again.
        _etw?.Dispose();
        _etw = null;
        _etwPrev = null;
    }

    private void Period_Checked(object sender, RoutedEventArgs e)
    {
        // IsLoaded skips the Checked event for the default period during start-up. reload forces
        // history for the new period.
        if (IsLoaded && TabNet.IsChecked == true) _ = NetTick(reload: true);
    }

    private void NetRefresh_Click(object sender, RoutedEventArgs e) => _ = NetTick(reload: true);

    private void NetAuto_Changed(object sender, RoutedEventArgs e)
    {
        if (_netTimer is null) return;

        // Automatic refresh resumes only if the Net tab is selected and the page is visible.
        // Otherwise the timer stays stopped.
        if (NetAuto.IsChecked == true && TabNet.IsChecked == true && IsVisible)
        {
            _netTimer.Start();
            return;
        }
        _netTimer.Stop();
    }

    private void NetAdmin_Click(object sender, RoutedEventArgs e)
    {
        // A false answer cancels. With no main window the restart goes ahead. The app closes only
        // if the elevated copy was started.
        if (MainWindow.Instance?.ConfirmInterrupt("перезапустить программу") == false) return;
        if (Shell.RelaunchAsAdmin()) App.Current.Shutdown();
    }

    private async Task NetTick(bool reload = false)
    {
        if (_netBusy) return;
        _netBusy = true;

        try
        {
            int days = NetDays;

            // История берётся раз в 5 минут: она растёт медленно.
            bool reloadHistory = reload || _history is null || _historyDays != days
                || (DateTime.Now - _historyAt).TotalMinutes > 5;

            // Until the first result arrives, the tab shows a loading message.
            if (!_netLoaded)
            {
                InfoText.Text = Loc.T("Загрузка статистики трафика…");
                NetEmpty();
            }

            // Скорость программ: разница счётчиков ETW с прошлого замера.
            Dictionary<int, (double, double)>? rates = null;
            // Speeds come from two consecutive ETW samples. A PID that had received 1,000,000
            // bytes and has 3,000,000 two seconds later gets 1,000,000 B/s.
            if (_etw is { Running: true })
            {
                var at = DateTime.UtcNow;
                var totals = _etw.Totals();
                if (_etwPrev is not null)
                {
                    // The interval is taken as at least 0.5 s, so two quick ticks cannot divide by
                    // a near-zero time.
                    double sec = Math.Max(0.5, (at - _etwPrevAt).TotalSeconds);
                    var prev = _etwPrev;
                    rates = totals.ToDictionary(kv => kv.Key, kv =>
                    {
                        // A PID missing from the previous sample gets zero as its old value, so
                        // its whole total counts as this interval's traffic.
                        prev.TryGetValue(kv.Key, out var old);
                        return ((kv.Value.recv - old.Recv) / sec, (kv.Value.sent - old.Sent) / sec);
                    });
                }
                // The current sample becomes the baseline for the next tick.
                _etwPrev = totals;
                _etwPrevAt = at;
            }

            // Fields are copied to locals before Task.Run, so the worker reads one set of values
            // while the UI thread may change the fields.
            var hist = _history;
            var histToday = _historyToday;
            var blocked = _blocked;
            var autostart = AutostartPaths();

            var result = await Task.Run(() =>
            {
                string? error = null;
                var h = hist;
                var ht = histToday;
                var b = blocked;
                if (reloadHistory)
                {
                    // For the Today period ht becomes null, because h already covers today.
                    h = NetMonitor.History(days, out error);
                    // За несколько дней окно одно. Отдельно берём сегодняшний день.
                    ht = days > 1 ? NetMonitor.History(1, out _) : null;
                    // Blocked paths are refreshed together with the history.
                    b = NetMonitor.BlockedPaths();
                }
                // Connections are read on every tick, unlike the cached history.
                var conns = NetMonitor.Connections();
                var rows = NetMonitor.Build(days, h, conns, rates, b, ht, autostart);
                // Adapter totals are read in the same worker call and returned with the rest.
                return (History: h, Today: ht, Error: error, Blocked: b, Rows: rows, Totals: NetMonitor.InterfaceTotals());
            });

            // Cache fields are written back on the UI thread, and only when the worker reloaded
            // them.
            if (reloadHistory)
            {
                _history = result.History;
                _historyToday = result.Today;
                _historyError = result.Error;
                _historyDays = days;
                _historyAt = DateTime.Now;
                _blocked = result.Blocked;
            }

            MergeNet(result.Rows);

            _netLoaded = true;

            // Общая скорость по счётчикам сетевых адаптеров.
            var (nin, nout) = result.Totals;
            var now = DateTime.UtcNow;
            // The overall speed needs a previous sample and counters that did not go down;
            // otherwise this tick only records the baseline. For example, 10,000,000 then
            // 12,000,000 received bytes over 2 s shows 1,000,000 B/s down.
            if (_ifPrevAt != default && nin >= _ifPrev.In && nout >= _ifPrev.Out)
            {
                double sec = Math.Max(0.5, (now - _ifPrevAt).TotalSeconds);
                SpeedText.Text = $"{Loc.T("Сейчас")}:  ↓ {NetMonitor.Speed((nin - _ifPrev.In) / sec)}   "
                               + $"↑ {NetMonitor.Speed((nout - _ifPrev.Out) / sec)}";
            }
            _ifPrev = (nin, nout);
            _ifPrevAt = now;

            // The summary is written only on the Net tab and only while no scan runs, because Scan
            // reports into the same InfoText.
            if (TabNet.IsChecked == true && !_busy)
            {
                int danger = _net.Count(r => r.Risk == Risk.Danger);
                int warn = _net.Count(r => r.Risk == Risk.Suspicious);

                string period = days == 1 ? Loc.T("сегодня") : days == 7 ? Loc.T("за 7 дней") : Loc.T("за 30 дней");
                string what = danger + warn == 0
                    ? Loc.T("Подозрительной сетевой активности нет.")
                    : $"{Loc.T("Опасных")}: {danger}, {Loc.T("подозрительных")}: {warn}.";

                // The Windows history error is added only when no history rows came back.
                InfoText.Text = $"{what} {Loc.T("Программ с трафиком или соединениями")}: {_net.Count}, "
                              + $"{Loc.T("трафик")} {period}."
                              + (_historyError is not null && (_history is null || _history.Count == 0)
                                    ? " " + Loc.T("Статистика трафика Windows недоступна") + ": " + _historyError : "");
            }
        }
        catch (Exception ex)
        {
            InfoText.Text = Loc.T("Ошибка") + ": " + ex.Message;
        }
        finally
        {
            _netBusy = false;
            // Refreshes the empty-state text even after an error.
            if (TabNet.IsChecked == true) NetEmpty();
        }
    }

    // Строки обновляются на месте: сортировка живая.
    // Новые строки добавляются, исчезнувшие — убираются.

    private void MergeNet(List<NetRow> fresh)
    {
        // A duplicate Key makes ToDictionary throw, and NetTick's catch then reports the error.
        var now = fresh.ToDictionary(r => r.Key);

        // Removing from the end keeps the indices of the rows still to be checked valid.
        for (int i = _net.Count - 1; i >= 0; i--)
            if (!now.ContainsKey(_net[i].Key)) _net.RemoveAt(i);

        var have = _net.ToDictionary(r => r.Key);
        foreach (var row in fresh)
        {
            // Existing rows keep the same objects and only get new values, so live sorting moves
            // them. Only new keys add rows.
            if (have.TryGetValue(row.Key, out var old)) old.CopyFrom(row);
            else _net.Add(row);
        }
    }

    private void NetEmpty()
    {
        // Three states: rows present (no text), first load still pending, or loaded with nothing
        // to show.
        string text = _net.Count > 0 ? ""
            : !_netLoaded ? Loc.T("Загрузка статистики трафика…")
            : Loc.T("Нет данных о сетевой активности.");
        EmptyText.Text = text;
        EmptyText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private List<NetRow> NetSelected() => NetGrid.SelectedItems.OfType<NetRow>().ToList();

    private void NetGrid_DoubleClick(object sender, MouseButtonEventArgs e) => NetReveal_Click(sender, e);

    private void NetReveal_Click(object sender, RoutedEventArgs e)
    {
        // Uses the first selected row that has a known path.
        var r = NetSelected().FirstOrDefault(x => x.Path.Length > 0);
        if (r is not null) Shell.Reveal(r.Path);
        else StatusText.Text = Loc.T("Выделите программу, у которой известен файл.");
    }

    private async void NetVirusTotal_Click(object sender, RoutedEventArgs e)
    {
        var r = NetSelected().FirstOrDefault(x => x.HasFile);
        if (r is null) { StatusText.Text = "Выделите строку с существующим файлом."; return; }

        StatusText.Text = "Считаю SHA-256…";
        var hash = await Task.Run(() => Protection.Sha256(r.Path));
        if (hash is null) { StatusText.Text = "Не удалось прочитать файл."; return; }

        StatusText.Text = "SHA-256: " + hash;
        Shell.Open("https://www.virustotal.com/gui/file/" + hash);
    }

    private void NetKill_Click(object sender, RoutedEventArgs e)
    {
        // PIDs of 4 and below are excluded, along with rows that have no file or are marked
        // IsSystem.
        var sel = NetSelected().Where(r => r.Pid > 4 && r.Path.Length > 0 && !r.IsSystem).ToList();
        if (sel.Count == 0)
        {
            StatusText.Text = Loc.T("Выделите запущенную программу (у неё есть соединения или скорость).");
            return;
        }

        string list = string.Join("\n", sel.Select(r => r.Name + "  —  " + r.Path));
        if (!Dialog.Confirm(Window.GetWindow(this), "Завершить процесс?",
                list + "\n\nНесохранённые данные в этих программах пропадут.", "Завершить", danger: true))
            return;

        var failed = new List<string>();
        foreach (var r in sel)
            try { Protection.KillProcess(r.Pid, r.Path); }
            catch (Exception ex) { failed.Add(r.Name + ": " + ex.Message); }

        StatusText.Text = failed.Count == 0 ? Loc.T("Завершено") + $": {sel.Count}." : $"Не удалось завершить: {failed.Count}.";
        if (failed.Count > 0)
            Dialog.Info(Window.GetWindow(this), "Не всё получилось", string.Join("\n", failed) + "\n\nДля системных процессов нужны права администратора.");
        // A tick starts at once so the rows reflect the ended processes.
        _ = NetTick();
    }

    // ---------------- Блокировка выхода в интернет ----------------

    private void NetBlock_Click(object sender, RoutedEventArgs e) => _ = Firewall(block: true);
    private void NetUnblock_Click(object sender, RoutedEventArgs e) => _ = Firewall(block: false);

    /// <summary>
    /// Компонент Windows: системный процесс или файл в системной папке.
    /// </summary>
    private static bool IsWindowsFile(NetRow r) => r.IsSystem || NetMonitor.IsSystemPath(r.Path);

    private async Task Firewall(bool block)
    {
        var window = Window.GetWindow(this);

        // Takes only rows with a file whose state differs from the target. Blocking skips rows
        // already blocked, and unblocking skips rows that are not blocked.
        var sel = NetSelected().Where(r => r.HasFile && (block ? !r.Blocked : r.Blocked)).ToList();

        // Компоненты Windows не блокируются; снять запрет можно с любой строки.
        var targets = block ? sel.Where(r => !IsWindowsFile(r)).ToList() : sel;
        if (targets.Count == 0)
        {
            // If the selection held only Windows components, the message says why; otherwise it
            // asks for a suitable row.
            StatusText.Text = block && sel.Count > 0
                ? Loc.T("Компоненты Windows блокировать нельзя — пропадёт интернет или обновления.")
                : block ? Loc.T("Выделите программу, у которой известен файл.")
                        : Loc.T("Выделите программу, заблокированную Метлой.");
            return;
        }

        string list = string.Join("\n", targets.Select(r => "·  " + r.Path));
        // Only blocking asks for confirmation. Unblocking goes ahead directly.
        if (block && !Dialog.Confirm(window, Loc.T("Запретить выход в интернет?"),
                list + "\n\n" + Loc.T("В брандмауэре Windows появится правило «Metla: …». Снять запрет можно кнопкой «Разблокировать»."),
                Loc.T("Заблокировать"), danger: true))
            return;

        bool admin = Safety.IsAdmin;
        var errors = new List<string>();
        // Все правила одним вызовом netsh через файл сценария.
        string script = Path.Combine(Path.GetTempPath(), $"metla-fw-{Guid.NewGuid():N}.txt");
        int? code;

        try
        {
            // One rule line per program, so the single netsh -f call raises at most one elevation
            // prompt for the whole selection.
            File.WriteAllLines(script, targets.Select(r => block ? NetMonitor.BlockArgs(r.Path) : NetMonitor.UnblockArgs(r.Path)));
            code = await Task.Run(() => RunNetsh("-f \"" + script + "\"", admin));
        }
        catch (Exception ex) { code = -1; errors.Add(ex.Message); }
        finally { try { File.Delete(script); } catch { } }

        // A null code means netsh did not start, for example when elevation was refused.
        if (code is null) errors.Add(Loc.T("Нужны права администратора. Перезапустите Метлу от администратора."));

        // Счёт по тому, что в брандмауэре фактически стоит.
        _blocked = await Task.Run(NetMonitor.BlockedPaths);
        // done counts rows whose presence in the re-read blocked set matches the target. Blocking
        // 3 programs of which 2 appear in the set gives done 2 and one "name: netsh code" error.
        int done = targets.Count(r => _blocked.Contains(r.Path) == block);
        if (code is not null && done < targets.Count)
            errors.AddRange(targets.Where(r => _blocked.Contains(r.Path) != block)
                .Select(r => $"{r.Name}: netsh {code}"));

        StatusText.Text = block ? $"{Loc.T("Заблокировано в брандмауэре")}: {done}." : $"{Loc.T("Разблокировано")}: {done}.";
        if (errors.Count > 0) Dialog.Info(window, "Не всё получилось", string.Join("\n", errors));
        // Refreshes the rows so the Blocked state matches the firewall.
        _ = NetTick();
    }

    private static int? RunNetsh(string args, bool admin)
    {
        try
        {
            // Without administrator rights, netsh is started through the shell with the runas
            // verb, which shows the elevation prompt.
            var psi = admin
                // Уже от администратора: повторный запрос прав (UAC) не нужен.
                ? new ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true }
                : new ProcessStartInfo("netsh", args) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi);
            if (p is null) return null;
            // Waits up to 30 s. A process still running after that yields -1 instead of an exit
            // code.
            p.WaitForExit(30000);
            return p.HasExited ? p.ExitCode : -1;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null; // UAC отменён
        }
        catch
        {
            // Any other start failure yields -1, which Firewall treats as a started run and checks
            // against the firewall state.
            return -1;
        }
    }
}
