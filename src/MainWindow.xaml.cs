/*
 * Hosts the tools as tabs. Each tab's page is created on first use, keyed by the tab's Tag, and
 * kept for the window's lifetime. Show swaps pages: it sends Hidden to the page being left and
 * Shown to the page being entered, and tracks the visible page for F5 refresh. Dropped files and
 * the scan menu item are routed to the "protect" page. Closing, restart and elevation first check
 * whether any created page reports IsBusy. The static Instance lets other code post status text.
 */
using Metla.Core;
using Metla.Pages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Metla;

/// <summary>Главное окно: инструменты во вкладках, страницы которых создаются лениво при первом открытии.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set in the constructor. Before that, Status does nothing.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    /// <summary>
    /// Holds one page per tab tag. A page enters the dictionary only when it is first requested.
    /// </summary>
    private readonly Dictionary<string, UserControl> _pages = new();
    private UserControl? _shown;

    public MainWindow()
    {
        InitializeComponent();
        Instance = this;
        // окно не должно выходить за пределы рабочей области экрана
        var work = SystemParameters.WorkArea;
        // Example: a 1366×728 work area gives Height = min(720, 698) = 698 and leaves Width at
        // 1100.
        Width = Math.Min(Width, work.Width - 30);
        Height = Math.Min(Height, work.Height - 30);
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
        // When the app is already elevated, the relaunch-as-admin item is disabled.
        bool isAdmin = Safety.IsAdmin;
        ModeText.Text = isAdmin ? "администратор" : "обычный режим";
        MenuAdmin.IsEnabled = !isAdmin;
        if (isAdmin)
        {
            Title = "Метла (администратор)";
        }
        SyncThemeMenu();
        RefreshDrives();

        // горячие клавиши
        InputBindings.Add(new KeyBinding(new RelayCommand(RefreshCurrent), Key.F5, ModifierKeys.None));
        // The count 6 matches the six tabs. Key.D1 + i and Key.NumPad1 + i rely on those keys
        // being consecutive enum values.
        for (int i = 0; i < 6; i++)
        {
            // The lambdas capture a per-iteration copy. Capturing i, which all iterations share,
            // would make every binding select index 6.
            int idx = i;
            InputBindings.Add(new KeyBinding(new RelayCommand(() => Tabs.SelectedIndex = idx),
                Key.D1 + i, ModifierKeys.Control));
            InputBindings.Add(new KeyBinding(new RelayCommand(() => Tabs.SelectedIndex = idx),
                Key.NumPad1 + i, ModifierKeys.Control));
        }

        AllowDrop = true;
        Drop += Window_Drop;
        DragOver += (_, e) =>
        {
            // Only file drops show the copy cursor, which matches what Window_Drop accepts.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };

        Closing += (_, e) =>
        {
            // When App.Snapshot is set, the busy check is skipped. Declining the prompt cancels
            // the close.
            if (!App.Snapshot && !ConfirmInterrupt("закрыть программу"))
            {
                e.Cancel = true;
                return;
            }
            // Every page created so far that implements IHideable is notified, not just the
            // visible one.
            foreach (var page in _pages.Values.OfType<IHideable>())
            {
                page.Hidden();
            }
        };

        LangRu.IsChecked = !Loc.En;
        LangEn.IsChecked = Loc.En;
        // This translates only the window itself. Pages are translated in Show when they are first
        // placed into their tab.
        Loc.Apply(this); // остальные вкладки подхватят язык, когда их откроют
        Tabs.SelectedIndex = 0; // сразу открыть первую вкладку
    }

    private void Lang_Click(object sender, RoutedEventArgs e)
    {
        string lang = (string)((MenuItem)sender).Tag;
        LangRu.IsChecked = lang == "ru";
        LangEn.IsChecked = lang == "en";
        // If the chosen language is already active, nothing restarts. That is the case when the
        // stored value equals it, or when nothing is stored and Loc.En already matches. Example:
        // nothing stored, running in English, "en" chosen: "en" is saved and no prompt appears.
        if (AppSettings.Current.Language == lang ||
            (lang == "en") == Loc.En && AppSettings.Current.Language == "")
        {
            AppSettings.Current.Language = lang;
            AppSettings.Save();
            return;
        }
        // The choice is saved before asking, so declining the restart still applies it at the next
        // start. The prompt is written in the target language rather than going through Loc.T.
        AppSettings.Current.Language = lang;
        AppSettings.Save();
        string ask = lang == "en"
            ? "The language will change after a restart. Restart now?"
            : "Язык сменится после перезапуска. Перезапустить сейчас?";
        if (Dialog.Confirm(this, lang == "en" ? "Language" : "Язык", ask,
                lang == "en" ? "Restart" : "Перезапустить", false, "Отмена") &&
            ConfirmInterrupt("перезапустить программу"))
        {
            App.Restart();
        }
    }

    /// <summary>
    /// The text is translated through Loc.T before display.
    /// </summary>
    public static void Status(string text) { if (Instance is not null) Instance.StatusText.Text = Loc.T(text); }

    public UserControl Page(string tag)
    {
        if (!_pages.TryGetValue(tag, out var page))
        {
            // Any tag other than the five listed, "tools" included, produces a ToolsPage.
            page = tag switch
            {
                "clean" => new CleanPage(),
                "analyze" => new AnalyzePage(),
                "dups" => new DuplicatesPage(),
                "programs" => new ProgramsPage(),
                "protect" => new ProtectPage(),
                _ => new ToolsPage(),
            };
            _pages[tag] = page;
        }
        return page;
    }

    public void Navigate(string tag)
    {
        // First throws if no tab carries the tag.
        var item = Tabs.Items.OfType<TabItem>().First(t => (string)t.Tag == tag);
        if (Tabs.SelectedItem != item)
        {
            Tabs.SelectedItem = item;
        }
        else
        {
            // When the tab is already selected, no SelectionChanged event fires. Show is called
            // directly so the page still receives Shown.
            Show(item);
        }
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // это событие всплывает и от списков внутри страниц — реагируем только на переключения самих вкладок окна
        if (e.Source != Tabs)
        {
            return;
        }
        if (Tabs.SelectedItem is TabItem item)
        {
            Show(item);
        }
    }

    private void Show(TabItem item)
    {
        var page = Page((string)item.Tag);
        // Hidden is sent only when switching to a different page. Re-showing the same page skips
        // it.
        if (_shown is not null && _shown != page && _shown is IHideable hide)
        {
            hide.Hidden();
        }
        _shown = page;
        // Content is assigned and translated only once, so Loc.Apply never runs twice on a page.
        if (item.Content != page)
        {
            item.Content = page; // страница попадает во вкладку при первом показе
            Loc.Apply(page);
        }
        (page as IPage)?.Shown();
    }

    private void RefreshCurrent()
    {
        RefreshDrives();
        (_shown as IRefreshable)?.RefreshPage();
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Paths that arrive as anything other than a non-empty string array are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
        {
            ScanPaths(paths);
        }
    }

    /// <summary>Передаёт пути на проверку во вкладку «Защита».</summary>
    public void ScanPaths(IReadOnlyList<string> paths)
    {
        // Navigating first makes sure the page exists and is shown. Page then returns that same
        // cached instance.
        Navigate("protect");
        if (Page("protect") is ProtectPage page)
        {
            page.ScanPaths(paths);
        }
    }

    // ---------- панель дисков в строке состояния ----------

    public void RefreshDrives()
    {
        // The panel is cleared first so that repeated refreshes don't duplicate entries.
        DrivesPanel.Children.Clear();
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Only fixed and removable drives that are ready are listed. Other drives, and drives
            // not ready, are skipped.
            if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable) || !drive.IsReady)
            {
                continue;
            }
            // Math.Max guards against a zero total size. Example: 100 GB total with 10 GB free
            // gives used = 0.90 and the "Warn" colour; 5 GB free gives 0.95 and "Bad".
            double used = 1.0 - (double)drive.AvailableFreeSpace / Math.Max(1, drive.TotalSize);
            var block = new TextBlock
            {
                Text = $"{drive.Name.TrimEnd('\\')} {Fmt.Size(drive.AvailableFreeSpace)}",
                Margin = new Thickness(12, 0, 0, 0),
                ToolTip = $"{drive.Name} {drive.VolumeLabel} — свободно {Fmt.Size(drive.AvailableFreeSpace)} из {Fmt.Size(drive.TotalSize)}",
            };
            block.SetResourceReference(TextBlock.ForegroundProperty,
                used > 0.92 ? "Bad" : used > 0.85 ? "Warn" : "Muted");
            DrivesPanel.Children.Add(block);
        }
    }

    private void SyncThemeMenu()
    {
        // The checkmarks follow ThemeManager.Mode. Theme_Click calls this after applying a theme.
        ThemeSystem.IsChecked = ThemeManager.Mode == Metla.ThemeMode.System;
        ThemeLight.IsChecked = ThemeManager.Mode == Metla.ThemeMode.Light;
        ThemeDark.IsChecked = ThemeManager.Mode == Metla.ThemeMode.Dark;
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string tag)
        {
            // The XAML tags "System", "Light" and "Dark" must match ThemeMode member names for
            // Enum.Parse to succeed.
            ThemeManager.Apply(Enum.Parse<ThemeMode>(tag), save: true);
        }
        SyncThemeMenu();
    }

    public bool ConfirmInterrupt(string what)
    {
        // Only pages already created are checked. If none reports IsBusy, the method returns true
        // without showing a dialog.
        if (!_pages.Values.OfType<IBusy>().Any(p => p.IsBusy))
        {
            return true;
        }
        return Dialog.Confirm(this, "Идёт работа",
            $"Сейчас идёт очистка или проверка. Если {what}, она прервётся на середине. Продолжить?",
            "Прервать", true, "Отмена");
    }

    // ---------- меню ----------

    private void Admin_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmInterrupt("перезапустить программу"))
        {
            return;
        }
        // The app shuts down only when the relaunch reports success. Otherwise it keeps running as
        // it is.
        if (Shell.RelaunchAsAdmin())
        {
            Application.Current.Shutdown();
        }
    }

    private void Shortcut_Click(object sender, RoutedEventArgs e)
    {
        // The status line shows the returned shortcut path. Any exception is shown in a dialog
        // instead.
        try { Status("Ярлык создан: " + Shell.CreateDesktopShortcut()); }
        catch (Exception ex) { Dialog.Info(this, "Ярлык не создан", ex.Message); }
    }

    private void AppFolder_Click(object sender, RoutedEventArgs e)
    {
        // CreateDirectory does nothing when the folder already exists, and ensures there is a
        // folder to open on first run.
        Directory.CreateDirectory(Dirs.AppData);
        Shell.Open(Dirs.AppData);
    }

    private void RefreshDrives_Click(object sender, RoutedEventArgs e) => RefreshCurrent();

    private void ScanFile_Click(object sender, RoutedEventArgs e)
    {
        // нативный выбор в стиле Windows
        if (FolderPicker.Pick(this, "Что проверить? (файлы можно просто перетащить в окно)") is { } path)
        {
            ScanPaths(new[] { path });
        }
    }

    private void Keys_Click(object sender, RoutedEventArgs e) =>
        Dialog.Info(this, "Горячие клавиши",
            "Ctrl+1 … Ctrl+6 — вкладки\nF5 — обновить текущую вкладку\n" +
            "Delete — в корзину (анализ, дубликаты)\nShift+Delete — удалить без корзины\n" +
            "Backspace — на уровень вверх (анализ)\n\n" +
            "Файлы и папки можно перетащить в окно — Метла проверит их на вирусы.");

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void Defender_Click(object sender, RoutedEventArgs e) => Shell.Open("windowsdefender:");

    /// <summary>
    /// The version shows major.minor from the assembly. If the assembly has no version, both parts
    /// come out empty.
    /// </summary>
    private void About_Click(object sender, RoutedEventArgs e) =>
        Dialog.Info(this, "О программе",
            $"Метла {typeof(MainWindow).Assembly.GetName().Version?.Major}." +
            $"{typeof(MainWindow).Assembly.GetName().Version?.Minor}\n\n" +
            "Очистка кэшей, анализ диска, поиск дубликатов, список давно не используемых программ " +
            "и проверка на вирусы.\n\n" +
            "Файлы проверяются антивирусным движком, установленным в Windows (обычно это Защитник), " +
            "через AMSI. Своих вирусных баз у Метлы нет.\n\nНастройки, карантин и журнал ошибок: " + Dirs.AppData);
}
