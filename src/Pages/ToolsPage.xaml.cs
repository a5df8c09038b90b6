/*
 * Builds the service page in code: the constructor calls Row once per entry, and Row appends a
 * bordered title, description and optional button to the Rows panel, so the page order is the call
 * order. Each button runs a closure that calls Shell, Integration, Cleaner or Dialog and reports
 * back through dialogs or MainWindow.Status. The scheduler and context-menu buttons keep their
 * labels in step with the real state by asking Integration again after every toggle. The scheduler
 * state is first read on a worker thread and then applied on the UI thread. Ready is already
 * complete and Shown does nothing.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Metla.Core;

namespace Metla.Pages;

/// <summary>Сервис: права, полезные ссылки, очистка компонентов, диагностика.</summary>
public partial class ToolsPage : IPage
{
    /// <summary>
    /// Already completed; the background scheduler check started in the constructor is not awaited
    /// by it.
    /// </summary>
    public Task Ready => Task.CompletedTask;

    public ToolsPage()
    {
        InitializeComponent();
        // Captured once, so the restore-point row keeps the text and behaviour chosen here even if
        // rights change later.
        var admin = Safety.IsAdmin;
        // Without admin rights the row gets a primary-styled relaunch button; with them the button
        // text is null, so Row adds no button and the action is never wired.
        Row("Права администратора", admin ? "Программа запущена от администратора." :
            "Нужны для очистки Windows\\Temp и кэша обновлений, а также для чтения Prefetch.",
            admin ? null : "Перезапустить", () =>
            {
                // The current instance exits only when RelaunchAsAdmin reports true, so a refused
                // or failed relaunch leaves the app running.
                if (Shell.RelaunchAsAdmin()) Application.Current.Shutdown();
            }, primary: !admin);

        Row("Ярлык на рабочем столе", "Создаёт ярлык «Метла» на рабочем столе.",
            "Создать", () =>
            {
                // The text returned by CreateDesktopShortcut becomes the dialog body; any
                // exception is shown by its message instead of escaping the click handler.
                try { Dialog.Info(Window.GetWindow(this), "Ярлык готов", Shell.CreateDesktopShortcut()); }
                catch (Exception ex) { Dialog.Info(Window.GetWindow(this), "Не получилось", ex.Message); }
            });

        // --- интеграция: автоочистка по расписанию и пункт в меню проводника ---
        Button? auto = null, menu = null;
        // The local functions capture auto and menu by reference, so they see the buttons once Row
        // has returned them; the null check covers calls made before that.
        void RefreshScheduler(bool on) { if (auto != null) auto.Content = on ? "Выключить" : "Включить"; }
        auto = Row("Автоочистка по расписанию", "Каждое воскресенье в 12:00 Метла тихо очистит выбранные на вкладке «Очистка» категории (без корзины и Telegram). Результат — в истории очисток.",
            "…", ToggleScheduler);
        // The state is read on a worker thread, and the label, an ellipsis until then, is set
        // through the Dispatcher because WPF controls belong to the UI thread.
        Task.Run(Integration.AutoCleanScheduled).ContinueWith(t => Dispatcher.Invoke(() => RefreshScheduler(t.Result)));

        void ToggleScheduler()
        {
            // The state is read fresh rather than taken from the label, so a click flips whatever
            // is registered at that moment.
            var (ok, msg) = Integration.AutoCleanScheduled() ? Integration.UnscheduleAutoClean() : Integration.ScheduleAutoClean();
            if (!ok) Dialog.Info(Window.GetWindow(this), "Не получилось", msg);
            // Asked again after the attempt, so the label and status show the actual outcome even
            // when scheduling or unscheduling failed.
            RefreshScheduler(Integration.AutoCleanScheduled());
            MainWindow.Status(Integration.AutoCleanScheduled() ? "Автоочистка включена: по воскресеньям в 12:00." : "Автоочистка выключена.");
        }

        void RefreshMenu() { if (menu != null) menu.Content = Integration.ContextMenuInstalled() ? "Убрать" : "Добавить"; }
        menu = Row("«Проверить Метлой» в меню проводника", "Пункт в контекстном меню файлов и папок: щёлкните правой кнопкой — и Метла проверит выбранное на вирусы.",
            "…", ToggleMenu);
        // Unlike the scheduler state, this one is read synchronously on the UI thread.
        RefreshMenu();
        void ToggleMenu()
        {
            try
            {
                if (Integration.ContextMenuInstalled()) Integration.RemoveContextMenu();
                else Integration.InstallContextMenu();
            }
            catch (Exception ex) { Dialog.Info(Window.GetWindow(this), "Не получилось", ex.Message); }
            // Runs after success and after failure, so the label matches the current registration
            // either way.
            RefreshMenu();
        }

        Row("Точка восстановления", admin
            ? "Снимок системных файлов и реестра, к которому можно откатиться через «Восстановление системы»."
            : "Нужны права администратора. Можно включить автосоздание перед очисткой на вкладке «Очистка».",
            "Создать", async () =>
            {
                // Without rights an elevated PowerShell window creates the point instead; pause
                // keeps that window open so its output can be read, and no status is set here.
                if (!admin)
                {
                    Shell.RunElevated("powershell.exe",
                        "-NoProfile -Command \"Checkpoint-Computer -Description 'Metla' -RestorePointType MODIFY_SETTINGS; pause\"",
                        wait: false);
                    return;
                }
                MainWindow.Status("Создание точки восстановления…");
                // Creation runs on a worker thread; the await resumes on the UI thread for the
                // status and the error dialog.
                var (ok, msg) = await Task.Run(Integration.CreateRestorePoint);
                MainWindow.Status(ok ? "Готово: " + msg : "Ошибка: " + msg);
                if (!ok) Dialog.Info(Window.GetWindow(this), "Точка восстановления не создана",
                    msg + "\n\nПроверьте, что защита системы включена: Панель управления → Система → Защита системы.");
            });

        Row("История очисток", "Когда и сколько места освобождено — вручную и по расписанию.",
            "Открыть", () =>
            {
                var entries = Cleaner.History();
                // The summary sums Bytes over all entries; the columns bind to WhenText, SizeText
                // and Details by property name.
                ListWindow.Show(Window.GetWindow(this), "История очисток",
                    entries.Count == 0 ? "Очисток ещё не было." : $"Очисток: {entries.Count}, всего освобождено {Fmt.Size(entries.Sum(x => x.Bytes))}.",
                    entries, new[] { new ListWindow.Column("Дата", "WhenText", 120), new ListWindow.Column("Освобождено", "SizeText", 100, true), new ListWindow.Column("Подробности", "Details") });
            });

        var hib = Path.Combine(Dirs.SystemDrive, @"hiberfil.sys");
        var hibSize = "";
        // The size suffix stays empty when the file is missing or cannot be read; errors here are
        // ignored so the page still builds.
        try { if (File.Exists(hib)) hibSize = " (" + Fmt.Size(new FileInfo(hib).Length) + ")"; } catch { }
        Row("Отключить гибернацию", "Удаляет файл hiberfil.sys" + hibSize + ". Пропадут режим «Гибернация» и быстрый запуск. Вернуть: powercfg -h on.", "Отключить", () =>
        {
            // The command starts only after confirmation and is not waited for, so the page stays
            // responsive.
            if (Dialog.Confirm(Window.GetWindow(this), "Отключить гибернацию?", "Откроется окно Windows с запросом прав администратора.", "Отключить", false, "Отмена"))
                Shell.RunElevated("powercfg.exe", "-h off", wait: false);
        });

        Row("Очистка компонентов Windows", "DISM /StartComponentCleanup — удаляет старые версии системных файлов после обновлений. 5–20 минут.", "Запустить", () =>
        {
            if (Dialog.Confirm(Window.GetWindow(this), "Запустить очистку компонентов?",
                "Команда: Dism /Online /Cleanup-Image /StartComponentCleanup", "Запустить", false, "Отмена"))
                Shell.RunElevated("cmd.exe", "/k Dism.exe /Online /Cleanup-Image /StartComponentCleanup", wait: false);
        });

        Row("Очистка диска Windows", "cleanmgr.exe. Для удаления Windows.old нажмите в ней «Очистить системные файлы».", "Открыть", () =>
        {
            Shell.Open("cleanmgr.exe");
        });

        Row("Приложения Windows", "Удаление программ и приложений из Microsoft Store.", "Открыть", () =>
        {
            Shell.Open("ms-settings:appsfeatures");
        });

        Row("Контроль памяти", "Автоматическая очистка временных файлов и корзины средствами Windows.", "Открыть", () =>
        {
            Shell.Open("ms-settings:storagesense");
        });

        Row("Безопасность Windows", "Настройки Защитника, журнал угроз, исключения.", "Открыть",
            () => Shell.Open("windowsdefender:"));

        // The folder is created first so opening it works even before anything has been written
        // there.
        Row("Папка Метлы", "Настройки, карантин, журнал ошибок, копия удалённых записей автозагрузки.", "Открыть",
            () => { Directory.CreateDirectory(Dirs.AppData); Shell.Open(Dirs.AppData); });

        var v = typeof(ToolsPage).Assembly.GetName().Version;
        AboutText.Text = $"Метла {v?.Major}.{v?.Minor}. Антивирусная проверка выполняется движком Защитника Windows через AMSI.";
    }

    public void Shown() { }

    /// <summary>
    /// Returns the created button so callers can relabel it, or null when button is null. Text sits
    /// in a star-width column and the button in an auto-width column, which keeps the button at the
    /// right edge.
    /// </summary>
    private Button? Row(string title, string text, string? button, Action action, bool primary = false)
    {
        Button? b = null;
        var border = new Border { Style = (Style)FindResource("Hairline"), Padding = new Thickness(12, 9, 12, 9) };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var texts = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
        texts.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        texts.Children.Add(new TextBlock { Text = text, Style = (Style)FindResource("Small"), Margin = new Thickness(0, 2, 0, 0) });
        grid.Children.Add(texts);

        if (button != null)
        {
            b = new Button
            {
                Content = button, VerticalAlignment = VerticalAlignment.Center, MinWidth = 110
            };
            if (primary) b.Style = (Style)FindResource("Primary");
            // The action runs on every click; async lambdas passed in run without being awaited by
            // the handler.
            b.Click += (_, _) => action();
            Grid.SetColumn(b, 1);
            grid.Children.Add(b);
        }

        border.Child = grid;
        Rows.Children.Add(border);
        return b;
    }
}
