/*
 * Translates the Russian interface into English at runtime once Init has chosen English, and
 * otherwise leaves every text as it is. Strings pass through T, which tries an exact dictionary
 * key, then the same key without trailing whitespace, then an ordered list of regular expressions
 * for messages assembled from pieces. Apply walks the logical tree of a loaded window and rewrites
 * text, content, headers, tooltips and grid column headers. It also attaches value-changed
 * listeners to the TextBlocks and string-content controls it passes, so later assignments to them
 * are rewritten too. Fix and those listeners share the static _busy flag, so a translation's own
 * write is not handled a second time. Init must run before T or Apply, because En starts out
 * false.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Metla.Core;

/// <summary>
/// Russian-to-English translation of the interface.
///
/// Two paths, and anything neither one touches is left as it was.
///
/// 1. Texts the code sets later are handled by a listener on the Text or
///    Content property of each element already walked, so any code that
///    assigns the text gets it translated.
///
/// 2. Texts fixed in XAML are translated by Apply on the logical tree.
///    A TextBlock with several inlines, or a lone non-plain one, is not
///    rewritten: that would lose bold parts and hyperlinks.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Descriptor for TextBlock.Text, built once and reused for every AddValueChanged call, so each
    /// hooked TextBlock reports later changes of its text to OnChanged.
    /// </summary>
    private static readonly DependencyPropertyDescriptor TextDesc =
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));

    /// <summary>
    /// Descriptor for ContentControl.Content. Walk hooks a control through it only if the control's
    /// content was an unbound string when Walk reached it.
    /// </summary>
    private static readonly DependencyPropertyDescriptor ContentDesc =
        DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));

    // elements that already have a listener
    private static readonly HashSet<DependencyObject> Hooked = new();
    /// <summary>
    /// True only while Fix writes a translated value. OnChanged checks it to ignore the change
    /// notification that this write raises, so the handler does not run T again on text that is
    /// already English.
    /// </summary>
    private static bool _busy;

    /// <summary>
    /// False until Init sets it, so before Init both T and Apply return everything untouched. Only
    /// Init writes it.
    /// </summary>
    public static bool En { get; private set; }

    /// <summary>
    /// Reads AppSettings.Current.Language each time it is called, so calling it again recomputes
    /// En. Texts that have already been rewritten are not turned back, because nothing here
    /// translates English into Russian.
    /// </summary>
    public static void Init()
    {
        // explicit choice wins; otherwise English for non-Russian systems
        string setting = AppSettings.Current.Language;
        // A setting of "en" gives English. A null or empty setting falls back to the system UI
        // language: on a German system (two-letter name "de") it gives English, and on a Russian
        // one it gives Russian. Any other non-empty value, such as "ru", keeps Russian.
        En = setting == "en" || (string.IsNullOrEmpty(setting) &&
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "ru");
    }

    /// <summary>
    /// Dynamic strings. With a missing key the text stays Russian.
    /// </summary>
    public static string T(string s)
    {
        // Null becomes an empty string in both modes, so callers can assign the result straight to
        // a text property. In Russian mode every other input comes back unchanged.
        if (!En || string.IsNullOrEmpty(s)) return s ?? "";

        // exact match first
        if (Dict.TryGetValue(s, out var exact)) return exact;

        // trailing spaces are kept, the rest is looked up trimmed
        string core = s.TrimEnd();
        // The trimmed lookup runs only when something was actually trimmed, because the exact
        // lookup above has already failed for the untrimmed text. Only trailing whitespace is
        // handled: "Анализ  " becomes "Analyze  ", but leading spaces make the dictionary miss.
        if (core.Length != s.Length && Dict.TryGetValue(core, out var trimmed))
            return trimmed + s[core.Length..];

        // Patterns are tried in array order and the first match decides, so a specific pattern
        // must stay ahead of a general one that also matches, as "удалено …, занято: …" is ahead
        // of "удалено (.+)". Captured groups are copied untranslated, so "Очистка: Браузеры"
        // becomes "Cleaning: Браузеры". The last pattern keeps only the drive, the amount and the
        // percentage: "На системном диске C: свободно 8 ГБ (6%). …" becomes "Only 8 ГБ (6%) free
        // on system drive C:. Windows slows down…". Matching runs on the untrimmed string.
        foreach (var (regex, repl) in Patterns)
            if (regex.IsMatch(s))
                return regex.Replace(s, repl);

        // Reached when no key and no pattern fits. The Russian text is returned exactly as it
        // came, whitespace included.
        return s;
    }

    /// <summary>Declared texts of a loaded tree.</summary>
    public static void Apply(DependencyObject root)
    {
        // In Russian mode the tree is not walked at all, so no listeners are attached and later
        // assignments are never intercepted.
        if (!En) return;
        // Walk handles root itself before its children, so passing a single element translates
        // just that element and its logical subtree.
        Walk(root);
    }

    /// <summary>
    /// Handles one element by the first case that matches, then its tooltip, then recurses into
    /// each logical child. A case whose when-clause fails lets the later cases be tested. For
    /// example, a HeaderedContentControl whose Header is not a string can still be taken by the
    /// ContentControl case.
    /// </summary>
    private static void Walk(DependencyObject d)
    {
        // Case order matters here. HeaderedContentControl derives from ContentControl, so a
        // control with a string header gets only its header translated, and its Content is neither
        // translated nor hooked.
        switch (d)
        {
            // A bound Text is skipped entirely, because SetValue would write a local value over
            // the binding. Such a TextBlock gets no listener either.
            case TextBlock tb when BindingOperations.GetBindingExpression(tb, TextBlock.TextProperty) is null:
                // No inline, or a single plain run, means plain text, which Fix can replace. A lone
                // hyperlink or bold span, or several inlines, are left alone, but the listener below
                // is still attached, so a later assignment of Text is translated.
                if (tb.Inlines.Count <= 1 && tb.Inlines.FirstInline is null or System.Windows.Documents.Run)
                    Fix(tb, TextBlock.TextProperty, tb.Text);
                // Hooked.Add returns false for an element seen before, so walking the same tree
                // again does not attach a second handler.
                if (Hooked.Add(tb)) TextDesc.AddValueChanged(tb, OnChanged);
                break;
            // Menu-item headers and similar headers are assigned directly, without a listener. A
            // header that code changes after Apply stays as written unless that code passes it
            // through T. A bound header is skipped, as a bound Text is.
            case HeaderedItemsControl h when h.Header is string sh &&
                                             BindingOperations.GetBindingExpression(h, HeaderedItemsControl.HeaderProperty) is null:
                h.Header = T(sh);
                break;
            // As above, this is a one-time rewrite of a string header with no listener. Through
            // Fix it would gain nothing, because no handler watches Header.
            case HeaderedContentControl hc when hc.Header is string shc &&
                                                BindingOperations.GetBindingExpression(hc, HeaderedContentControl.HeaderProperty) is null:
                hc.Header = T(shc);
                break;
            // Only string content qualifies. Content that is another element is reached through
            // the logical-tree recursion instead and handled on its own.
            case ContentControl cc when cc.Content is string sc &&
                                        BindingOperations.GetBindingExpression(cc, ContentControl.ContentProperty) is null:
                Fix(cc, ContentControl.ContentProperty, sc);
                // Hooked after the first translation, as with TextBlock, so later string
                // assignments to Content are translated by OnChanged.
                if (Hooked.Add(cc)) ContentDesc.AddValueChanged(cc, OnChanged);
                break;
            // DataGrid is not a ContentControl, so no earlier case can take it. Each column header
            // that is a string is replaced once, with no listener.
            case DataGrid g:
                // Column headers are set here through Columns rather than being left to the
                // recursion below. Headers that are not strings are left as they are.
                foreach (DataGridColumn col in g.Columns)
                    if (col.Header is string gh) col.Header = T(gh);
                break;
        }

        // Runs for every FrameworkElement, whichever case above matched or if none did. A ToolTip
        // that is not a plain string, or is bound, is not changed here.
        if (d is FrameworkElement { ToolTip: string tt } fe &&
            BindingOperations.GetBindingExpression(fe, FrameworkElement.ToolTipProperty) is null)
            fe.ToolTip = T(tt);

        // GetChildren can return objects that are not DependencyObjects, such as plain string
        // content. OfType drops them, since such strings were already handled by the cases above.
        foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
            Walk(child);
    }

    /// <summary>
    /// Translates value and writes it back only when T changed it. Untranslatable text, or Russian
    /// mode, therefore causes no write and no change notification.
    /// </summary>
    private static void Fix(DependencyObject o, DependencyProperty p, string value)
    {
        // In English mode "Готово" becomes "Ready". An English string that is no key and matches
        // no pattern comes back as the same reference, and the comparison below ends Fix without
        // writing.
        string t = T(value);
        if (t == value) return;
        // The flag wraps the write because SetValue raises the value-changed handler registered in
        // Walk. The finally clears it even if SetValue throws; otherwise every later notification
        // would be ignored.
        _busy = true;
        try { o.SetValue(p, t); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Called for hooked elements whenever their Text or Content changes, whoever changed it. It
    /// reads the current value from the sender, because the event arguments carry no value.
    /// </summary>
    private static void OnChanged(object? sender, System.EventArgs e)
    {
        if (_busy) return;
        // The two cases mirror the two hooked kinds: TextDesc hooks only TextBlocks, and
        // ContentDesc hooks only ContentControls.
        switch (sender)
        {
            // This does not recheck inlines or bindings. Those checks ran once, when Walk hooked
            // the element.
            case TextBlock tb: Fix(tb, TextBlock.TextProperty, tb.Text); break;
            // If Content becomes something other than a string, such as an element, nothing is
            // translated. The control stays hooked, so a later string content is translated again.
            case ContentControl { Content: string s } cc:
                Fix(cc, ContentControl.ContentProperty, s); break;
        }
    }

    // Messages built from pieces at runtime
    private static readonly (Regex r, string w)[] Patterns =
    {
        (new Regex(@"^Анализ завершён\. Двойной щелчок по строке — список файлов\.\s*Последняя очистка: (.+?), (.+?)\.$"),
            "Analysis complete. Double-click a row to see its files.  Last cleanup: $1, $2."),
        (new Regex(@"^Анализ завершён\. Двойной щелчок по строке — список файлов\.$"),
            "Analysis complete. Double-click a row to see its files."),
        (new Regex(@"^Анализ: (.+)$"), "Analyzing: $1"),
        (new Regex(@"^Очистка: (.+)$"), "Cleaning: $1"),
        (new Regex(@"^Очищено (.+?)\. Свободно на (\S+) (.+?) → (.+?)\.(.*)$"),
            "Cleaned $1. Free on $2: $3 → $4.$5"),
        (new Regex(@"^удалено (.+?), занято: (\d+) \((.+)\)$"), "deleted $1, in use: $2 ($3)"),
        (new Regex(@"^удалено (.+)$"), "deleted $1"),
        (new Regex(@"^Показано: (\d+) из (\d+), размер ≈ (.+)$"), "Showing $1 of $2, size ≈ $3"),
        (new Regex(@"^Подсчёт размеров папок: (.+)$"), "Measuring folders: $1"),
        (new Regex(@"^Поиск запусков: (.+)$"), "Looking for launches: $1"),
        (new Regex(@"^Источники: (.+)$"), "Sources: $1"),
        (new Regex(@"^Угроз не найдено\. Проверено — (.+)$"), "No threats found. Checked — $1"),
        (new Regex(@"^Опасных: (\d+), подозрительных: (\d+)\. Проверено — (.+)$"),
            "Dangerous: $1, suspicious: $2. Checked — $3"),
        (new Regex(@"^Файлы: (.+)$"), "Files: $1"),
        (new Regex(@"^Автозагрузка: (.+)$"), "Startup: $1"),
        (new Regex(@"^Службы: (.+)$"), "Services: $1"),
        (new Regex(@"^Процессы: (.+)$"), "Processes: $1"),
        (new Regex(@"^Найдено групп: (\d+), лишние копии занимают (.+?)\.(.*)$"),
            "Groups found: $1, extra copies take $2.$3"),
        (new Regex(@"^Отмечено: (\d+) \((.+)\)$"), "Marked: $1 ($2)"),
        (new Regex(@"^Файлов: (.+)$"), "Files: $1"),
        (new Regex(@"^Сравнение содержимого: (.+)$"), "Comparing contents: $1"),
        (new Regex(@"^(.+) в (.+) файлах · (\d+) с(.*)$"), "$1 in $2 files · $3 s$4"),
        (new Regex(@"^Сканирование (.+)…$"), "Scanning $1…"),
        (new Regex(@"^Сохранено: (.+)$"), "Saved: $1"),
        (new Regex(@"^Ярлык создан: (.+)$"), "Shortcut created: $1"),
        (new Regex(@"^базы (.+)$"), "signatures $1"),
        (new Regex(@"^история Windows \((\d+)\)$"), "Windows history ($1)"),
        (new Regex(@"^(.+) · общая папка$"), "$1 · shared folder"),
        (new Regex(@"^(.+)  · компонент$"), "$1  · component"),
        (new Regex(@"^На системном диске (\S+) свободно (.+?) \((.+?)\)\..*$"),
            "Only $2 ($3) free on system drive $1. Windows slows down below 10%. Clean the caches below and look for large items in “Disk analysis”.")
    };

    /// <summary>
    /// Keys are matched exactly and case-sensitively with the default string comparer, so
    /// punctuation and wording must match what callers pass in; trailing whitespace is the one
    /// exception, because T strips it. A key with a trailing space, such as "Процессы: ", is found
    /// by the exact lookup before trimming. Keys containing {0} or {1} are format templates: the
    /// caller must translate the template before filling it in, because a filled-in string no
    /// longer matches any key. An underscore, as in "_Файл", marks the WPF access key and is kept
    /// in the English value. Entries use the indexer, so a key written twice keeps its last value
    /// instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> Dict = new()
    {
        // Window menu and toolbar
        ["_Файл"] = "_File",
        ["_Вид"] = "_View",
        ["_Справка"] = "_Help",
        ["Выход"] = "Exit",
        ["Перезапустить от администратора"] = "Restart as administrator",
        ["Проверить файл или папку на вирусы…"] = "Scan a file or folder for viruses…",
        ["Создать ярлык на рабочем столе"] = "Create desktop shortcut",
        ["Открыть папку программы"] = "Open program folder",
        ["Тема"] = "Theme",
        ["Тема как в Windows"] = "Theme: same as Windows",
        ["Светлая тема"] = "Light theme",
        ["Тёмная тема"] = "Dark theme",
        ["Обновить"] = "Refresh",
        ["Безопасность Windows"] = "Windows Security",
        ["Горячие клавиши"] = "Keyboard shortcuts",
        ["О программе"] = "About",
        ["Готово"] = "Ready",
        ["обычный режим"] = "standard user",
        ["администратор"] = "administrator",
        ["Язык"] = "Language",

        // Tabs
        ["Очистка"] = "Cleanup",
        ["Анализ диска"] = "Disk analysis",
        ["Дубликаты"] = "Duplicates",
        ["Программы"] = "Programs",
        ["Защита"] = "Protection",
        ["Сервис"] = "Tools",
        ["Анализ"] = "Analyze",
        ["Очистить"] = "Clean",
        ["Набор:"] = "Preset:",
        ["Быстрый"] = "Quick",
        ["Обычный"] = "Normal",
        ["Глубокий"] = "Deep",
        ["Снять всё"] = "Clear all",
        ["История"] = "History",
        ["Выбрано:"] = "Selected:",
        ["Что"] = "Item",
        ["Подробности"] = "Details",
        ["Файлов"] = "Files",
        ["Размер"] = "Size",

        // Tooltips
        ["Пересчитать, сколько места занимает мусор"] = "Recalculate how much space junk takes",
        ["Временные файлы и кэши браузеров — самое безопасное"] = "Temp files and browser caches — the safest set",
        ["Рекомендуемый набор"] = "Recommended set",
        ["Всё, кроме корзины и Telegram (включая кэши разработчика)"] = "Everything except Recycle Bin and Telegram (incl. developer caches)",

        // Cleanup options
        ["Занятые файлы — при перезагрузке"] = "Locked files — on reboot",
        ["Файлы, которые сейчас используются программами, будут удалены при следующем запуске Windows"] = "Files in use will be deleted at the next Windows start",
        ["Точка восстановления"] = "Restore point",
        ["Перед очисткой создать точку восстановления Windows"] = "Create a Windows restore point before cleaning",
        ["Удаляются только кэши и временные файлы. Двойной щелчок по строке — список файлов."] = "Only caches and temporary files are deleted. Double-click a row to see its files.",

        // Status and messages
        ["Анализ…"] = "Analyzing…",
        ["Очистка…"] = "Cleaning…",
        ["пусто"] = "empty",
        ["нужны права администратора"] = "requires administrator",
        ["папок не найдено"] = "no folders found",
        ["…и ещё {0}"] = "…and {0} more",
        ["Создание точки восстановления…"] = "Creating restore point…",
        ["Очистка отменена."] = "Cleanup cancelled.",
        ["Сбор списка файлов…"] = "Collecting file list…",

        // Cleanup item names
        ["Windows"] = "Windows",
        ["Браузеры"] = "Browsers",
        ["Игры и видеокарта"] = "Games & graphics",
        ["Для разработчиков"] = "Developers",
        ["Временные файлы"] = "Temporary files",
        ["%TEMP%, файлы старше 24 ч"] = "%TEMP%, files older than 24 h",
        ["Временные файлы Windows"] = "Windows temporary files",
        ["папка Windows\\Temp"] = "Windows\\Temp folder",
        ["Загруженные обновления"] = "Downloaded updates",
        ["Кэш оптимизации доставки"] = "Delivery Optimization cache",
        ["Отчёты об ошибках"] = "Error reports",
        ["Дампы памяти"] = "Crash dumps",
        ["Кэш эскизов"] = "Thumbnail cache",
        ["Полный дамп памяти"] = "Full memory dump",
        ["MEMORY.DMP, LiveKernelReports — после синих экранов"] = "MEMORY.DMP, LiveKernelReports — left after blue screens",
        ["Журналы Windows"] = "Windows logs",
        ["Logs\\CBS, Logs\\DISM, Panther — старше 7 дней"] = "Logs\\CBS, Logs\\DISM, Panther — older than 7 days",
        ["Временные файлы приложений Магазина"] = "Store apps temporary files",
        ["Распакованные установщики драйверов"] = "Extracted driver installers",
        ["C:\\AMD, C:\\NVIDIA — остаются после установки драйверов"] = "C:\\AMD, C:\\NVIDIA — left after driver installs",
        ["Загрузки драйверов NVIDIA"] = "NVIDIA driver downloads",
        ["Кэш исправлений установщика"] = "Installer patch cache",
        ["Windows\\Installer\\$PatchCache$ — понадобится только для отката патчей"] = "Windows\\Installer\\$PatchCache$ — only needed to roll back patches",
        ["Корзина"] = "Recycle Bin",
        ["очищается безвозвратно"] = "emptied permanently",
        ["Cache, Code Cache, GPUCache, кэш шейдеров"] = "Cache, Code Cache, GPUCache, shader cache",
        ["Шейдеры NVIDIA"] = "NVIDIA shaders",
        ["Шейдеры AMD"] = "AMD shaders",
        ["Шейдеры DirectX"] = "DirectX shaders",
        ["Epic Games и Fortnite"] = "Epic Games & Fortnite",
        ["cache, logs, crash-reports (миры не затрагиваются)"] = "cache, logs, crash-reports (worlds are not touched)",
        ["Telegram (медиа)"] = "Telegram (media)",
        ["tdata\\user_data; закройте Telegram, переписка не удаляется"] = "tdata\\user_data; close Telegram first, chats are kept",
        ["Adobe (кэш медиа)"] = "Adobe (media cache)",
        ["Другие приложения на Electron"] = "Other Electron apps",
        ["кэш Chromium в папках приложений (найдено автоматически)"] = "Chromium cache in app folders (found automatically)",
        ["npm и yarn"] = "npm & yarn",
        ["JetBrains (кэш индексов)"] = "JetBrains (index cache)",
        ["IDE заново проиндексирует проекты"] = "IDE will re-index projects",
        ["Unity\\cache — пакеты скачаются снова"] = "Unity\\cache — packages will be downloaded again",

        // Tabs
        ["Программы"] = "Programs",

        // Cleanup history
        ["История очисток"] = "Cleanup history",
        ["Дата"] = "Date",
        ["Освобождено"] = "Freed",
        ["Очисток ещё не было."] = "No cleanups yet.",
        ["Открыть папку"] = "Open folder",

        // Disk analysis
        ["Файл"] = "File",
        ["Папка"] = "Folder",
        ["Изменён"] = "Modified",
        ["Закрыть"] = "Close",
        ["Отмена"] = "Cancel",
        ["Да"] = "Yes",
        ["Диск:"] = "Drive:",
        ["Папка…"] = "Folder…",
        ["Сканировать"] = "Scan",
        ["Стоп"] = "Stop",
        ["↑ Вверх"] = "↑ Up",
        ["Экспорт CSV"] = "Export CSV",
        ["Сохранить содержимое текущей папки и правый список"] = "Save the current folder and the right-hand list",
        ["Выберите диск и нажмите «Сканировать»."] = "Pick a drive and press “Scan”.",
        ["Имя"] = "Name",
        ["Можно удалить"] = "Removable",
        ["Крупные"] = "Large",
        ["Старые"] = "Old",
        ["Пустые папки"] = "Empty folders",
        ["Типы"] = "Types",
        ["Файлы больше 50 МБ, которые не менялись больше года"] = "Files over 50 MB not changed for over a year",
        ["Показать в проводнике"] = "Show in Explorer",
        ["В корзину"] = "To Recycle Bin",
        ["Удалить"] = "Delete",
        ["Без корзины"] = "Without Recycle Bin",
        ["[файлы]"] = "[files]",
        ["Двойной щелчок по папке открывает её. Ctrl/Shift — выбрать несколько."] = "Double-click a folder to open it. Ctrl/Shift — select several.",
        ["Ничего похожего на мусор не найдено."] = "Nothing that looks like junk.",
        ["Пустых папок нет."] = "No empty folders.",
        ["Подсчёт размера…"] = "Measuring…",
        ["Удаляю…"] = "Deleting…",

        // Duplicates
        ["Папка:"] = "Folder:",
        ["Найти"] = "Find",
        ["от"] = "from",
        ["МБ"] = "MB",
        ["Выбрать папку"] = "Choose folder",
        ["Оставлять:"] = "Keep:",
        ["самый старый"] = "oldest",
        ["самый новый"] = "newest",
        ["в короткой папке"] = "shortest path",
        ["Отметить лишние"] = "Mark extras",
        ["Снять отметки"] = "Unmark",
        ["Обычно это оригинал, а остальное — копии"] = "Usually the original; the rest are copies",
        ["Остаётся копия с самым коротким путём — обычно та, что лежит «на своём месте»"] = "Keeps the copy with the shortest path — usually the one “in its place”",
        ["Файлы сравниваются по содержимому. Program Files, Windows, AppData и папки игр пропускаются."] = "Files are compared by content. Program Files, Windows, AppData and game folders are skipped.",
        ["Дубликатов не найдено."] = "No duplicates found.",
        ["Поиск остановлен."] = "Search stopped.",

        // Programs
        ["Не запускались:"] = "Not launched for:",
        ["все"] = "all",
        ["> 90 дней"] = "> 90 days",
        ["> 180 дней"] = "> 180 days",
        ["> 1 года"] = "> 1 year",
        ["нет данных"] = "no data",
        ["Библиотеки и драйверы"] = "Libraries & drivers",
        ["Поиск:"] = "Search:",
        ["Поиск по названию или издателю"] = "Search by name or publisher",
        ["Диск"] = "Drive",
        ["Программа"] = "Program",
        ["Последний запуск"] = "Last launched",
        ["Дней"] = "Days",
        ["Установлена"] = "Installed",
        ["Издатель"] = "Publisher",
        ["Источник даты"] = "Date source",
        ["Удалить…"] = "Uninstall…",
        ["Загрузка списка…"] = "Loading list…",
        ["папка неизвестна"] = "folder unknown",
        ["Чтение реестра и истории запусков…"] = "Reading registry and launch history…",
        ["история запусков"] = "launch history",
        ["доступ к файлу (≈)"] = "file access (≈)",

        // Protection
        ["Проверить"] = "Scan",
        ["Автозагрузка, hosts, Загрузки, Рабочий стол, временные папки"] = "Startup, hosts, Downloads, Desktop, temp folders",
        ["Проверить папку…"] = "Scan folder…",
        ["Защитник Windows:"] = "Windows Defender:",
        ["Быстрая проверка"] = "Quick scan",
        ["Полная проверка"] = "Full scan",
        ["Журнал угроз"] = "Threat history",
        ["Сохранить текущий список в CSV"] = "Save the current list to CSV",
        ["Защитник: …"] = "Defender: …",
        ["Защитник: включён"] = "Defender: on",
        ["Защитник: выключен"] = "Defender: off",
        ["Защитник: нет ответа"] = "Defender: no response",
        ["Найдено"] = "Found",

        // Scan result tabs
        ["Автозагрузка и службы"] = "Startup & services",
        ["Процессы"] = "Processes",
        ["Система"] = "System",
        ["Карантин"] = "Quarantine",

        // Grid columns
        ["Оценка"] = "Verdict",
        ["Тип"] = "Type",
        ["Причина"] = "Reason",
        ["Исходный путь"] = "Original path",

        // Row buttons
        ["Открыть отчёт VirusTotal по хэшу файла (сам файл не отправляется)"] = "Open the VirusTotal report by file hash (the file is not uploaded)",
        ["Завершить процесс"] = "End process",
        ["Включить обратно"] = "Re-enable",
        ["Отключить автозапуск"] = "Disable autostart",
        ["В карантин"] = "Quarantine",
        ["Восстановить"] = "Restore",

        // Empty states
        ["Карантин пуст."] = "Quarantine is empty.",
        ["Угроз не найдено."] = "No threats found.",
        ["Идёт проверка…"] = "Scanning…",
        ["Проверка ещё не запускалась. Нажмите «Проверить»."] = "No scan yet. Press “Scan”.",
        ["Список появится после проверки."] = "The list appears after a scan.",
        ["В файле hosts нет записей."] = "The hosts file has no entries.",
        ["Перехватов, отключённой защиты и подменённых ярлыков не найдено."] = "No hijacks, disabled protection or tampered shortcuts found.",

        // Severity
        ["опасно"] = "dangerous",
        ["подозрительно"] = "suspicious",
        ["на заметку"] = "note",
        ["в порядке"] = "OK",

        // Areas
        ["Автозагрузка"] = "Startup",
        ["Задача"] = "Task",
        ["Служба"] = "Service",
        ["Процесс"] = "Process",
        ["Перехват"] = "Hijack",
        ["Защитник"] = "Defender",
        ["Ярлык"] = "Shortcut",
        ["Прокси"] = "Proxy",

        // Common result fragments
        ["Отключено"] = "Disabled",
        ["компонент Windows"] = "Windows component",
        ["обнаружено антивирусным движком (AMSI)"] = "detected by the antivirus engine (AMSI)",
        ["без цифровой подписи"] = "not digitally signed",
        ["файл не найден — запись осталась после удаления программы"] = "file not found — leftover entry of an uninstalled program",

        // Tools tab
        ["Права администратора"] = "Administrator rights",
        ["Программа запущена от администратора."] = "Running as administrator.",
        ["Нужны для очистки Windows\\Temp и кэша обновлений, а также для чтения Prefetch."] = "Needed to clean Windows\\Temp and the update cache, and to read Prefetch.",
        ["Перезапустить"] = "Restart",
        ["Ярлык на рабочем столе"] = "Desktop shortcut",
        ["Создаёт ярлык «Метла» на рабочем столе."] = "Creates a “Metla” shortcut on the desktop.",
        ["Создать"] = "Create",
        ["Автоочистка по расписанию"] = "Scheduled cleanup",
        ["Включить"] = "Enable",
        ["Выключить"] = "Disable",
        ["Каждое воскресенье в 12:00 Метла тихо очистит выбранные на вкладке «Очистка» категории (без корзины и Telegram). Результат — в истории очисток."] = "Every Sunday at 12:00 Metla quietly cleans the categories selected on the “Cleanup” tab (without Recycle Bin and Telegram). Results go to the cleanup history.",
        ["Автоочистка включена: по воскресеньям в 12:00."] = "Scheduled cleanup on: Sundays at 12:00.",
        ["Автоочистка выключена."] = "Scheduled cleanup off.",
        ["«Проверить Метлой» в меню проводника"] = "“Scan with Metla” in Explorer menu",
        ["Добавить"] = "Add",
        ["Убрать"] = "Remove",
        ["Пункт в контекстном меню файлов и папок: щёлкните правой кнопкой — и Метла проверит выбранное на вирусы."] = "A right-click menu item for files and folders: Metla scans the selection for viruses.",
        ["Снимок системных файлов и реестра, к которому можно откатиться через «Восстановление системы»."] = "A snapshot of system files and registry you can roll back to via System Restore.",
        ["Нужны права администратора. Можно включить автосоздание перед очисткой на вкладке «Очистка»."] = "Requires administrator. Can be created automatically before cleaning on the “Cleanup” tab.",
        ["Когда и сколько места освобождено — вручную и по расписанию."] = "When and how much space was freed — manually and on schedule.",
        ["Открыть"] = "Open",
        ["Отключить гибернацию"] = "Disable hibernation",
        ["Отключить"] = "Disable",
        ["Отключить гибернацию?"] = "Disable hibernation?",
        ["Откроется окно Windows с запросом прав администратора."] = "Windows will ask for administrator rights.",
        ["Очистка компонентов Windows"] = "Windows component cleanup",
        ["Запустить"] = "Run",
        ["Запустить очистку компонентов?"] = "Run component cleanup?",
        ["DISM /StartComponentCleanup — удаляет старые версии системных файлов после обновлений. 5–20 минут."] = "DISM /StartComponentCleanup — removes old system file versions after updates. 5–20 minutes.",
        ["Очистка диска Windows"] = "Windows Disk Cleanup",
        ["cleanmgr.exe. Для удаления Windows.old нажмите в ней «Очистить системные файлы»."] = "cleanmgr.exe. To remove Windows.old press “Clean up system files” there.",
        ["Приложения Windows"] = "Windows apps",
        ["Удаление программ и приложений из Microsoft Store."] = "Uninstall programs and Microsoft Store apps.",
        ["Контроль памяти"] = "Storage Sense",
        ["Автоматическая очистка временных файлов и корзины средствами Windows."] = "Automatic cleanup of temp files and Recycle Bin by Windows.",
        ["Настройки Защитника, журнал угроз, исключения."] = "Defender settings, threat history, exclusions.",
        ["Папка Метлы"] = "Metla folder",
        ["Настройки, карантин, журнал ошибок, копия удалённых записей автозагрузки."] = "Settings, quarantine, error log, backup of removed startup entries.",
        ["Ярлык готов"] = "Shortcut created",
        ["Не получилось"] = "Failed",
        ["Точка восстановления не создана"] = "Restore point not created",
        ["Ошибка"] = "Error",

        // Cleanup browser card
        ["Яндекс Браузер"] = "Yandex Browser",

        // Dialogs and scan reasons
        ["Идёт работа"] = "Work in progress",
        ["Прервать"] = "Interrupt",
        ["Перезапустить сейчас?"] = "Restart now?",
        ["установленная программа"] = "installed program",
        ["подписан"] = "signed",
        ["подписан: {0}"] = "signed: {0}",
        ["подписан через каталог Windows"] = "signed via a Windows catalog",
        ["подписан через каталог Windows: {0}"] = "signed via a Windows catalog: {0}",
        ["цифровая подпись повреждена — файл изменён после подписания"] = "digital signature is broken — the file was modified after signing",
        ["срок действия подписи истёк"] = "the signature has expired",
        ["подпись не подтверждена доверенным центром"] = "the signature is not confirmed by a trusted authority",
        ["без цифровой подписи и лежит во временной или общей папке"] = "not digitally signed and located in a temporary or public folder",
        ["без цифровой подписи и лежит прямо в корне AppData/ProgramData — так прячутся вредоносы"] = "not digitally signed and located right in the AppData/ProgramData root — a common malware hiding spot",
        ["появился недавно"] = "appeared recently",
        ["скачан из интернета"] = "downloaded from the internet",
        ["файл скрыт"] = "the file is hidden",
        ["запускается автоматически из ненадёжной папки"] = "starts automatically from an untrusted folder",
        ["упакован {0} — так прячут код от антивирусов"] = "packed with {0} — a way to hide code from antiviruses",
        ["код сжат или зашифрован"] = "the code is compressed or encrypted",
        ["нет сведений о версии и производителе"] = "no version or vendor information",
        ["в свойствах указан Microsoft, но подписи Microsoft нет"] = "claims to be from Microsoft but has no Microsoft signature",
        ["давно лежит на диске и не менялся"] = "has been on disk for a long time unchanged",
        ["файл {0} вне папки Windows — частый способ маскировки"] = "{0} file outside the Windows folder — a common disguise",
        ["двойное расширение: {0}{1}"] = "double extension: {0}{1}",
        ["расширение спрятано за пробелами"] = "the extension is hidden behind spaces",
        ["в имени скрытый символ, переворачивающий текст (RLO)"] = "the name contains a hidden text-reversing character (RLO)",
        ["имя системного файла {0}, но лежит не в папке Windows"] = "named like the system file {0}, but located outside the Windows folder",
        ["копия системного файла под именем {0} вне папки Windows"] = "a copy of a system file named {0} outside the Windows folder",
        ["без цифровой подписи, но признаков угрозы нет"] = "not digitally signed, but no signs of a threat",
        ["больше 64 МБ — антивирус его не проверял"] = "larger than 64 MB — not checked by the antivirus",
        ["антивирусу не удалось прочитать файл"] = "the antivirus could not read the file",
        ["в архиве обнаружена угроза: {0}"] = "threat found in the archive: {0}",
        ["скрыто запускает команду PowerShell"] = "runs a hidden PowerShell command",
        ["запускает встроенный скрипт (javascript:/vbscript:)"] = "runs an inline script (javascript:/vbscript:)",
        ["запускает скрипт через системную утилиту"] = "runs a script through a system utility",
        ["командная строка скачивает что-то из интернета"] = "the command line downloads something from the internet",
        ["certutil скачивает файл из интернета"] = "certutil downloads a file from the internet",
        ["bitsadmin скачивает файл в фоне"] = "bitsadmin downloads a file in the background",
        ["regsvr32 загружает скрипт из сети"] = "regsvr32 loads a script from the network",
        ["mshta выполняет скрипт из сети"] = "mshta runs a script from the network",
        ["msiexec тихо ставит пакет из интернета"] = "msiexec silently installs a package from the internet",
        ["wmic запускает скрытый процесс"] = "wmic starts a hidden process",
        ["командная строка запутана (обфускация)"] = "the command line is obfuscated",
        ["в командной строке длинный закодированный блок"] = "the command line contains a long encoded block",
        ["скрипт скачивает или раскодирует и сразу выполняет код"] = "the script downloads or decodes code and runs it immediately",
        ["скрипт запускает закодированную команду PowerShell"] = "the script runs an encoded PowerShell command",
        ["скрипт скачивает файл из интернета и запускает его"] = "the script downloads a file from the internet and runs it",
        ["в скрипте спрятан большой закодированный блок"] = "a large encoded block is hidden in the script",
        ["подключается к пулу для майнинга криптовалюты"] = "connects to a cryptocurrency mining pool",
        ["похоже на майнер криптовалюты"] = "looks like a cryptocurrency miner",
        ["запущен программой {0} — так срабатывают вредоносные документы и эксплойты"] = "started by {0} — this is how malicious documents and exploits work",
        ["svchost запущен программой {0}, а не службами Windows"] = "svchost was started by {0}, not by Windows services",

        ["Процессы: "] = "Processes: ",

        // Network tab
        ["Сеть"] = "Network",
        ["Какие программы расходуют интернет и с кем они соединяются"] = "Which programs use the internet and what they connect to",
        ["Разблокировать"] = "Unblock",
        ["Удалить правило брандмауэра, созданное Метлой"] = "Remove the firewall rule created by Metla",
        ["Заблокировать в брандмауэре"] = "Block in firewall",
        ["Запретить программе выход в интернет (правило брандмауэра Windows)"] = "Block the program from the internet (Windows Firewall rule)",
        ["Сегодня"] = "Today",
        ["7 дней"] = "7 days",
        ["30 дней"] = "30 days",
        ["Автообновление"] = "Auto-refresh",
        ["Соединения и скорость обновляются каждые 2 секунды"] = "Connections and speed refresh every 2 seconds",
        ["Скорость по программам — с правами администратора"] = "Per-program speed requires administrator",
        ["Без прав администратора видны соединения и общий трафик программ, а скорость каждой программы в реальном времени — нет."] = "Without administrator rights you can see connections and total traffic per program, but not each program's real-time speed.",
        ["Общая скорость всех сетевых адаптеров"] = "Total speed of all network adapters",
        ["Получено"] = "Received",
        ["Отправлено"] = "Sent",
        ["Сейчас"] = "Now",
        ["Соединений"] = "Connections",
        ["Риск"] = "Risk",
        ["/с"] = "/s",
        ["Windows не ответила на запрос статистики трафика."] = "Windows did not respond to the traffic statistics request.",
        ["Система Windows (службы)"] = "Windows system (services)",
        ["приложение из Microsoft Store"] = "Microsoft Store app",
        ["выдаёт себя за системный процесс Windows"] = "pretends to be a Windows system process",
        ["в сутки"] = "per day",
        ["торрент-клиент, большой трафик для него обычен"] = "torrent client, heavy traffic is normal for it",
        ["много трафика, но для такой программы это обычно"] = "heavy traffic, but normal for this kind of program",
        ["большой расход трафика"] = "heavy traffic usage",
        ["отправляет в сеть больше, чем получает"] = "uploads more than it downloads",
        ["соединение с портом майнинг-пула"] = "connection to a mining pool port",
        ["соединение с портом, который часто используют майнеры и трояны"] = "connection to a port often used by miners and trojans",
        ["соединение с IRC-сервером (так управляют ботнетами)"] = "connection to an IRC server (used to control botnets)",
        ["Tor Browser — анонимная сеть"] = "Tor Browser — anonymity network",
        ["соединение через сеть Tor"] = "connection through the Tor network",
        ["соединения с разными адресами"] = "connections to distinct addresses",
        ["так ведут себя черви и сканеры сети"] = "typical of worms and network scanners",
        ["без цифровой подписи, запущена из временной или скрытой папки и выходит в интернет"] = "unsigned, runs from a temporary or hidden folder and connects to the internet",
        ["без цифровой подписи и принимает входящие соединения из любой сети"] = "unsigned and accepts incoming connections from any network",
        ["порты"] = "ports",
        ["без цифровой подписи, выходит в интернет"] = "unsigned, connects to the internet",
        ["заблокирована в брандмауэре"] = "blocked in firewall",
        ["в интернете"] = "internet",
        ["адр."] = "addr.",
        ["в локальной сети и на этом ПК"] = "local network and this PC",
        ["ждёт входящих на портах"] = "listening on ports",
        ["Сеть: трафик программ и соединения…"] = "Network: program traffic and connections…",
        ["Перезапустите Метлу от администратора"] = "Restart Metla as administrator",
        ["Не удалось включить замер скорости программ"] = "Could not start per-program speed measurement",
        ["Загрузка статистики трафика…"] = "Loading traffic statistics…",
        ["сегодня"] = "today",
        ["за 7 дней"] = "for 7 days",
        ["за 30 дней"] = "for 30 days",
        ["Подозрительной сетевой активности нет."] = "No suspicious network activity.",
        ["Опасных"] = "Dangerous",
        ["подозрительных"] = "suspicious",
        ["Программ с трафиком или соединениями"] = "Programs with traffic or connections",
        ["трафик"] = "traffic",
        ["Статистика трафика Windows недоступна"] = "Windows traffic statistics unavailable",
        ["Нет данных о сетевой активности."] = "No network activity data.",
        ["Выделите программу, у которой известен файл."] = "Select a program whose file is known.",
        ["Выделите запущенную программу (у неё есть соединения или скорость)."] = "Select a running program (one with connections or speed).",
        ["Завершено"] = "Terminated",
        ["Компоненты Windows блокировать нельзя — пропадёт интернет или обновления."] = "Windows components can't be blocked — internet or updates would break.",
        ["Выделите программу, заблокированную Метлой."] = "Select a program blocked by Metla.",
        ["Запретить выход в интернет?"] = "Block internet access?",
        ["В брандмауэре Windows появится правило «Metla: …». Снять запрет можно кнопкой «Разблокировать»."] = "A “Metla: …” rule will be added to Windows Firewall. Remove it with the “Unblock” button.",
        ["Заблокировать"] = "Block",
        ["Нужны права администратора. Перезапустите Метлу от администратора."] = "Administrator rights required. Restart Metla as administrator.",
        ["Заблокировано в брандмауэре"] = "Blocked in firewall",
        ["Разблокировано"] = "Unblocked",

        // Network list export
        ["Сеть.csv"] = "Network.csv",
        ["Получено, байт"] = "Received, bytes",
        ["Отправлено, байт"] = "Sent, bytes"
    };
}
