/*
 * Builds the catalogue of cleanup categories, each a CleanItem holding path patterns, an admin
 * flag and a minimum file age, and switches their On flags from presets or saved settings. Plan
 * turns the patterns into concrete Roots and gives each folder only to the first category that
 * reaches it, so it must run before Process or Preview, which read Roots. Process walks each root,
 * counts files older than the category's age and, when asked, deletes them. AutoClean chains load,
 * plan and process for a scheduled run. Each run appends a tab-separated line to a history file
 * that LastCleanup and History read back.
 */
using System.IO;

namespace Metla.Core;

internal static class Cleaner
{
    /// <summary>
    /// Found and Removed are bytes and Files counts eligible files; Locked and LockedBytes cover
    /// files whose deletion threw, and Scheduled counts those queued for deletion at reboot. For
    /// the recycle bin, Files is the bin's item count.
    /// </summary>
    public sealed record Result(long Found, int Files, long Removed, int Locked, long LockedBytes, int Scheduled);

    /// <summary>
    /// profileGlob ends in a wildcard profile folder, so the per-profile caches are matched in
    /// every profile, while the shader caches are looked up once in the shared parent folder.
    /// </summary>
    static CleanItem Browser(string id, string name, string profileGlob)
    {
        // GetDirectoryName drops the last segment. For example, Local\Google\Chrome\User Data\*
        // becomes Local\Google\Chrome\User Data, where GrShaderCache and ShaderCache are joined.
        var userData = Path.GetDirectoryName(profileGlob)!;
        return new CleanItem
        {
            Id = id, Group = "Браузеры", Name = name,
            Note        = "Cache, Code Cache, GPUCache, кэш шейдеров",
            On         = true,
            Paths       = new[]
            {
                Dirs.J(profileGlob, "Cache"),
                Dirs.J(profileGlob, "Code Cache"),
                Dirs.J(profileGlob, "GPUCache"),
                Dirs.J(profileGlob, "Service Worker", "CacheStorage"),
                Dirs.J(profileGlob, "Service Worker", "ScriptCache"),
                Dirs.J(profileGlob, "DawnCache"),
                Dirs.J(profileGlob, "DawnGraphiteCache"),
                Dirs.J(profileGlob, "DawnWebGPUCache"),
                Dirs.J(userData, "GrShaderCache"),
                Dirs.J(userData, "ShaderCache"),
                Dirs.J(userData, "GraphiteDawnCache"),
            },
        };
    }

    // кэш Chromium у самописных приложений на Electron = всё, что лежит рядом с Local State
    static readonly string[] ElectronCacheDirs =
        { "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnWebGPUCache", "Crashpad\\reports" };

    /// <summary>
    /// Yields one pattern per root and cache-folder name, so 2 roots × 6 names gives 12 patterns
    /// such as Roaming\*\GPUCache, where the wildcard stands for any application folder.
    /// </summary>
    static string[] ElectronPatterns()
    {
        var list = new List<string>();
        foreach (var root in new[] { Dirs.Roaming, Dirs.Local })
            foreach (var d in ElectronCacheDirs)
                list.Add(Dirs.J(root, "*", d));
        return list.ToArray();
    }

    /// <summary>
    /// Each call builds new CleanItem objects. DefaultOn captures the built-in On value before any
    /// preset or saved selection changes it, which is what the "normal" preset restores.
    /// </summary>
    public static List<CleanItem> Categories()
    {
        var cats = AllCategories();
        foreach (var c in cats) c.DefaultOn = c.On;   // что включено по умолчанию — запомнили
        return cats;
    }

    /// <summary>
    /// Ids are the keys used by the preset sets, by the saved selection and by Process's
    /// recycle-bin branch, so they must stay unique: SaveSelection's ToDictionary throws on a
    /// duplicate. List order matters too, because Plan gives a contested folder to the earlier
    /// category.
    /// </summary>
    static List<CleanItem> AllCategories() => new()
    {
        // --- Windows ---
        new CleanItem
        {
            // Where MinAgeHours is set, only files at least that old are counted; for example, 24
            // * 7 = 168 hours for the Windows logs. NeedsAdmin categories are skipped by AutoClean
            // when the process is not elevated. The recycle bin and Electron items have empty
            // Paths: the first is handled by Id in Process, and the second gets its roots from
            // DiscoverElectron during Plan.
            Id = "utemp", Group = "Windows", Name = "Временные файлы",
            Note  = "%TEMP%, файлы старше 24 ч",
            Paths = new[] { Dirs.J(Dirs.Local, "Temp") },
            On = true, MinAgeHours = 24,
        },
        new CleanItem
        {
            Id = "wtemp", Group = "Windows", Name = "Временные файлы Windows",
            Note  = "папка Windows\\Temp",
            Paths = new[] { Dirs.J(Dirs.Windows, "Temp") },
            On = true, NeedsAdmin = true, MinAgeHours = 24,
        },
        new CleanItem
        {
            Id = "wupd", Group = "Windows", Name = "Загруженные обновления", NeedsAdmin = true,
            Note  = "SoftwareDistribution\\Download",
            Paths = new[] { Dirs.J(Dirs.Windows, "SoftwareDistribution", "Download") },
            On = true, MinAgeHours = 24,
        },
        new CleanItem
        {
            Id = "dlopt", Group = "Windows", Name = "Кэш оптимизации доставки", NeedsAdmin = true,
            Note  = "DeliveryOptimization\\Cache",
            Paths = new[] { Dirs.J(Dirs.Windows, "ServiceProfiles", "NetworkService", "AppData",
                                   "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache") },
            On = true,
        },
        new CleanItem
        {
            Id = "wer", Group = "Windows", Name = "Отчёты об ошибках",
            Note  = "WER: ReportArchive, ReportQueue",
            Paths = new[]
            {
                Dirs.J(Dirs.ProgramData, "Microsoft", "Windows", "WER", "ReportArchive"),
                Dirs.J(Dirs.ProgramData, "Microsoft", "Windows", "WER", "ReportQueue"),
                Dirs.J(Dirs.Local, "Microsoft", "Windows", "WER"),
            },
            On = true,
        },
        new CleanItem
        {
            Id = "dumps", Group = "Windows", Name = "Дампы памяти",
            Note  = "CrashDumps, Minidump",
            Paths = new[] { Dirs.J(Dirs.Local, "CrashDumps"), Dirs.J(Dirs.Windows, "Minidump") },
            On = true,
        },
        new CleanItem
        {
            Id = "thumbs", Group = "Windows", Name = "Кэш эскизов",
            Note  = "thumbcache_*.db, iconcache_*.db",
            Paths = new[]
            {
                Dirs.J(Dirs.Local, "Microsoft", "Windows", "Explorer", "thumbcache_*.db"),
                Dirs.J(Dirs.Local, "Microsoft", "Windows", "Explorer", "iconcache_*.db"),
            },
            On = true,
        },
        new CleanItem
        {
            Id = "inet", Group = "Windows", Name = "INetCache",
            Note  = "INetCache",
            Paths = new[] { Dirs.J(Dirs.Local, "Microsoft", "Windows", "INetCache") },
            On = true,
        },
        new CleanItem
        {
            Id = "memdump", Group = "Windows", Name = "Полный дамп памяти", NeedsAdmin = true,
            Note  = "MEMORY.DMP, LiveKernelReports — после синих экранов",
            Paths = new[] { Dirs.J(Dirs.Windows, "MEMORY.DMP"),
                            Dirs.J(Dirs.Windows, "LiveKernelReports", "*.dmp"),
                            Dirs.J(Dirs.Windows, "LiveKernelReports", "*", "*.dmp") },
            On = true,
        },
        new CleanItem
        {
            Id = "wlogs", Group = "Windows", Name = "Журналы Windows", NeedsAdmin = true,
            Note  = "Logs\\CBS, Logs\\DISM, Panther — старше 7 дней",
            Paths = new[] { Dirs.J(Dirs.Windows, "Logs", "CBS"), Dirs.J(Dirs.Windows, "Logs", "DISM"),
                            Dirs.J(Dirs.Windows, "Logs", "MoSetup"), Dirs.J(Dirs.Windows, "Panther") },
            On = true, MinAgeHours = 24 * 7,
        },
        new CleanItem
        {
            Id = "store", Group = "Windows", Name = "Временные файлы приложений Магазина",
            Note  = "Packages\\*\\AC\\Temp, AC\\INetCache, TempState",
            Paths = new[] { Dirs.J(Dirs.Local, "Packages", "*", "AC", "Temp"),
                            Dirs.J(Dirs.Local, "Packages", "*", "AC", "INetCache"),
                            Dirs.J(Dirs.Local, "Packages", "*", "TempState") },
            On = true, MinAgeHours = 24,
        },
        new CleanItem
        {
            Id = "drivers", Group = "Windows", Name = "Распакованные установщики драйверов",
            Note  = "C:\\AMD, C:\\NVIDIA — остаются после установки драйверов",
            Paths = new[] { Dirs.J(Dirs.SystemDrive, "AMD", "*"), Dirs.J(Dirs.SystemDrive, "NVIDIA", "*") },
            On = true, MinAgeHours = 24,
        },
        new CleanItem
        {
            Id = "nvdl", Group = "Windows", Name = "Загрузки драйверов NVIDIA", NeedsAdmin = true,
            Note  = "ProgramData\\NVIDIA Corporation\\Downloader",
            Paths = new[] { Dirs.J(Dirs.ProgramData, "NVIDIA Corporation", "Downloader") },
            On = true, MinAgeHours = 24,
        },
        new CleanItem
        {
            Id = "patchcache", Group = "Windows", Name = "Кэш исправлений установщика", NeedsAdmin = true,
            Note  = "Windows\\Installer\\$PatchCache$ — понадобится только для отката патчей",
            Paths = new[] { Dirs.J(Dirs.Windows, "Installer", "$PatchCache$") },
            On = false, MinAgeHours = 24 * 30,
        },
        new CleanItem
        {
            Id = "recycle", Group = "Windows", Name = "Корзина",
            Note = "очищается безвозвратно",
            Paths = Array.Empty<string>(),
            On = false, MinAgeHours = 0,
        },

        // --- Браузеры ---
        Browser("chrome", "Google Chrome",    Dirs.J(Dirs.Local, "Google", "Chrome", "User Data", "*")),
        Browser("edge",   "Microsoft Edge",   Dirs.J(Dirs.Local, "Microsoft", "Edge", "User Data", "*")),
        Browser("yandex", "Яндекс Браузер",   Dirs.J(Dirs.Local, "Yandex", "YandexBrowser", "User Data", "*")),
        Browser("brave",  "Brave",            Dirs.J(Dirs.Local, "BraveSoftware", "Brave-Browser", "User Data", "*")),
        Browser("opera",  "Opera",            Dirs.J(Dirs.Local, "Opera Software", "*")),
        new CleanItem
        {
            Id = "firefox", Group = "Браузеры", Name = "Firefox",
            Note  = "cache2",
            Paths = new[] { Dirs.J(Dirs.Local, "Mozilla", "Firefox", "Profiles", "*", "cache2") },
            On = true,
        },

        // --- Игры и видеокарта ---
        new CleanItem
        {
            Id = "nvidia", Group = "Игры и видеокарта", Name = "Шейдеры NVIDIA",
            Note  = "DXCache, GLCache",
            Paths = new[] { Dirs.J(Dirs.Local, "NVIDIA", "DXCache"), Dirs.J(Dirs.Local, "NVIDIA", "GLCache"),
                            Dirs.J(Dirs.Local, "NVIDIA Corporation", "NV_Cache") },
            On = true,
        },
        new CleanItem
        {
            Id = "amd", Group = "Игры и видеокарта", Name = "Шейдеры AMD",
            Note  = "DxCache, GLCache",
            Paths = new[] { Dirs.J(Dirs.Local, "AMD", "DxCache"), Dirs.J(Dirs.Local, "AMD", "GLCache"),
                            Dirs.J(Dirs.Local, "AMD", "DxcCache") },
            On = true,
        },
        new CleanItem
        {
            Id = "d3d", Group = "Игры и видеокарта", Name = "Шейдеры DirectX",
            Note  = "D3DSCache",
            Paths = new[] { Dirs.J(Dirs.Local, "D3DSCache") },
            On = true,
        },
        new CleanItem
        {
            Id = "steam", Group = "Игры и видеокарта", Name = "Steam",
            Note  = "htmlcache, shadercache, logs, dumps",
            Paths = new[] { Dirs.J(Dirs.Local, "Steam", "htmlcache"),
                            Dirs.J(Dirs.ProgramFilesX86, "Steam", "steamapps", "shadercache"),
                            Dirs.J(Dirs.ProgramFilesX86, "Steam", "logs"),
                            Dirs.J(Dirs.ProgramFilesX86, "Steam", "dumps"),
                            Dirs.J(Dirs.ProgramFilesX86, "Steam", "appcache", "httpcache") },
            On = true,
        },
        new CleanItem
        {
            Id = "epic", Group = "Игры и видеокарта",
            Name  = "Epic Games и Fortnite",
            Note = "webcache, Logs",
            Paths = new[] { Dirs.J(Dirs.Local, "EpicGamesLauncher", "Saved", "webcache*"),
                            Dirs.J(Dirs.Local, "EpicGamesLauncher", "Saved", "Logs"),
                            Dirs.J(Dirs.Local, "FortniteGame", "Saved", "Logs") },
            On = true,
        },
        new CleanItem
        {
            Id = "roblox", Group = "Игры и видеокарта", Name = "Roblox",
            Note = "logs",
            Paths = new[] { Dirs.J(Dirs.Local, "Roblox", "logs") },
            On = true,
        },
        new CleanItem
        {
            Id = "prism", Group = "Игры и видеокарта", Name = "Minecraft (PrismLauncher)",
            Note  = "cache, logs, crash-reports (миры не затрагиваются)",
            Paths = new[] { Dirs.J(Dirs.Roaming, "PrismLauncher", "cache"),
                            Dirs.J(Dirs.Roaming, "PrismLauncher", "logs"),
                            Dirs.J(Dirs.Roaming, "PrismLauncher", "instances", "*", "minecraft", "logs"),
                            Dirs.J(Dirs.Roaming, "PrismLauncher", "instances", "*", ".minecraft", "logs"),
                            Dirs.J(Dirs.Roaming, "PrismLauncher", "instances", "*", "minecraft", "crash-reports"),
                            Dirs.J(Dirs.Roaming, "PrismLauncher", "instances", "*", ".minecraft", "crash-reports"),
                            Dirs.J(Dirs.Roaming, ".minecraft", "logs"),
                            Dirs.J(Dirs.Roaming, ".minecraft", "crash-reports") },
            On = true,
        },

        // --- Программы ---
        new CleanItem
        {
            Id = "discord", Group = "Программы", Name = "Discord",
            Note  = "Cache, Code Cache, GPUCache",
            Paths = new[] { Dirs.J(Dirs.Roaming, "discord", "Cache"),
                            Dirs.J(Dirs.Roaming, "discord", "Code Cache"),
                            Dirs.J(Dirs.Roaming, "discord", "GPUCache") },
            On = true,
        },
        new CleanItem
        {
            Id = "vscode", Group = "Программы", Name = "VS Code",
            Note  = "Cache, CachedData, CachedExtensionVSIXs",
            Paths = new[] { Dirs.J(Dirs.Roaming, "Code", "Cache"), Dirs.J(Dirs.Roaming, "Code", "CachedData"),
                            Dirs.J(Dirs.Roaming, "Code", "Code Cache"), Dirs.J(Dirs.Roaming, "Code", "CachedExtensionVSIXs") },
            On = true,
        },
        new CleanItem
        {
            Id = "teams", Group = "Программы", Name = "Microsoft Teams",
            Note  = "Cache",
            Paths = new[] { Dirs.J(Dirs.Roaming, "Microsoft", "Teams", "Cache"),
                            Dirs.J(Dirs.Roaming, "Microsoft", "Teams", "Code Cache") },
            On = true,
        },
        new CleanItem
        {
            Id = "telegram", Group = "Программы", Name = "Telegram (медиа)",
            Note  = "tdata\\user_data; закройте Telegram, переписка не удаляется",
            Paths = new[] { Dirs.J(Dirs.Roaming, "Telegram Desktop", "tdata", "user_data") },
            On = false,
        },
        new CleanItem
        {
            Id = "adobe", Group = "Программы", Name = "Adobe (кэш медиа)",
            Note  = "Media Cache, Media Cache Files",
            Paths = new[] { Dirs.J(Dirs.Roaming, "Adobe", "Common", "Media Cache"),
                            Dirs.J(Dirs.Roaming, "Adobe", "Common", "Media Cache Files") },
            On = true,
        },
        new CleanItem
        {
            Id = "obs", Group = "Программы", Name = "OBS Studio",
            Note  = "logs, crashes",
            Paths = new[] { Dirs.J(Dirs.Roaming, "obs-studio", "logs"), Dirs.J(Dirs.Roaming, "obs-studio", "crashes") },
            On = true,
        },
        new CleanItem
        {
            Id = "java", Group = "Программы", Name = "Java",
            Note  = "Deployment\\cache",
            Paths = new[] { Dirs.J(Dirs.User, "AppData", "LocalLow", "Sun", "Java", "Deployment", "cache") },
            On = true,
        },
        new CleanItem
        {
            Id = "electron", Group = "Программы", Name = "Другие приложения на Electron",
            Note = "кэш Chromium в папках приложений (найдено автоматически)",
            Paths = Array.Empty<string>(), On = true,   // находится при планировании
        },

        // --- Для разработчиков ---
        new CleanItem
        {
            Id = "pip", Group = "Для разработчиков", Name = "pip",
            Note  = "%LOCALAPPDATA%\\pip\\cache",
            Paths = new[] { Dirs.J(Dirs.Local, "pip", "cache") },
            On = true,
        },
        new CleanItem
        {
            Id = "npm", Group = "Для разработчиков", Name = "npm и yarn",
            Note  = "npm-cache, Yarn\\Cache",
            Paths = new[] { Dirs.J(Dirs.Local, "npm-cache"), Dirs.J(Dirs.Roaming, "npm-cache"),
                            Dirs.J(Dirs.Local, "Yarn", "Cache") },
            On = true,
        },
        new CleanItem
        {
            Id = "gradle", Group = "Для разработчиков", Name = "Gradle",
            Note  = "~\\.gradle\\caches",
            Paths = new[] { Dirs.J(Dirs.User, ".gradle", "caches") },
            On = false,
        },
        new CleanItem
        {
            Id = "nuget", Group = "Для разработчиков", Name = "NuGet",
            Note  = "~\\.nuget\\packages",
            Paths = new[] { Dirs.J(Dirs.User, ".nuget", "packages") },
            On = false,
        },
        new CleanItem
        {
            Id = "jetbrains", Group = "Для разработчиков", Name = "JetBrains (кэш индексов)",
            Note  = "IDE заново проиндексирует проекты",
            Paths = new[] { Dirs.J(Dirs.Local, "JetBrains", "*", "caches"),
                            Dirs.J(Dirs.Local, "JetBrains", "*", "index"),
                            Dirs.J(Dirs.Local, "JetBrains", "*", "log") },
            On = false,
        },
        new CleanItem
        {
            Id = "unity", Group = "Для разработчиков", Name = "Unity",
            Note  = "Unity\\cache — пакеты скачаются снова",
            Paths = new[] { Dirs.J(Dirs.Local, "Unity", "cache") },
            On = false,
        },
    };

    // Быстрая — только точно безопасное · Обычная — по умолчанию
    // Полная — всё; Корзина и Telegram — отдельные кнопки
    static readonly HashSet<string> QuickSet = new()
    {
        "utemp", "wer", "dumps", "thumbs", "inet", "store",
        "chrome", "edge", "yandex", "brave", "opera", "firefox", "discord", "electron",
    };
    /// <summary>
    /// These ids stay off under the "deep" preset and are filtered out of AutoClean even if the
    /// saved selection has them on.
    /// </summary>
    static readonly HashSet<string> NeverAuto = new() { "recycle", "telegram" };

    /// <summary>
    /// Sets every item's On flag from the preset name alone and discards any earlier choices. An
    /// unrecognised preset string turns every category off.
    /// </summary>
    public static void ApplyPreset(IEnumerable<CleanItem> items, string preset)
    {
        foreach (var c in items)
        {
            // For example, under "quick", "chrome" is in QuickSet and turns on, while "wupd" is
            // not and turns off, even though it is on by default.
            c.On = preset switch
            {
                "quick" => QuickSet.Contains(c.Id),
                "normal" => c.DefaultOn,
                "deep" => !NeverAuto.Contains(c.Id),       // всё, кроме корзины и медиа Telegram
                _ => false,
            };
        }
    }

    /// <summary>
    /// An Id that has no saved entry keeps its current On value, so a category with no saved choice
    /// keeps its default. Saved entries whose Id matches no item are ignored.
    /// </summary>
    public static void LoadSelection(IEnumerable<CleanItem> items)
    {
        foreach (var c in items)
            if (AppSettings.Current.Clean.TryGetValue(c.Id, out var on)) c.On = on;
    }

    public static void SaveSelection(IEnumerable<CleanItem> items)
    {
        // This replaces the whole saved dictionary with the current items, so only the Ids passed
        // in are kept.
        AppSettings.Current.Clean = items.ToDictionary(c => c.Id, c => c.On);
        AppSettings.Save();
    }

    // запуск по расписанию — тихо, безопасные категории; История пополняется как и при ручной очистке
    public static long AutoClean()
    {
        // A fresh list is built so that the built-in defaults apply first; the saved selection
        // then overrides them per Id.
        var cats = Categories();
        LoadSelection(cats);
        // The admin check is read once for the whole run and decides which NeedsAdmin categories
        // may take part.
        bool admin = Safety.IsAdmin;
        // требующие прав администратора — только если мы администратор
        var items = cats.Where(c => c.On && !NeverAuto.Contains(c.Id)
                                    && (admin || !c.NeedsAdmin)).ToList();
        // Plan runs over every category, selected or not. A folder claimed by an earlier category
        // that is switched off is therefore not cleaned by a later one that is on.
        Plan(cats);
        long total = 0;
        var parts = new List<(string, long)>();
        foreach (var c in items)
        {
            // The run deletes with no cancellation. scheduleLocked stays at its default of false,
            // so locked files are only counted and never queued for reboot.
            var r = Process(c, true, CancellationToken.None);
            total += r.Removed;
            parts.Add((c.Name, r.Removed));
        }
        // LogCleanup drops categories that removed 0 bytes and marks the entry as scheduled, so a
        // run that removed nothing still writes a line with the total 0.
        LogCleanup(total, parts, auto: true);
        return total;
    }

    // несколько самых крупных файлов внутри категории — для внимательного просмотра
    public static List<FileInfo> Preview(CleanItem c, int max = 500)
    {
        // Preview uses the same age cutoff as Process, so it lists only files that a cleanup of
        // this category would consider. It reads Roots, so Plan must have run first.
        var age = TimeSpan.FromHours(c.MinAgeHours);
        var now = DateTime.Now;
        // The queue is keyed by file length and dequeues the smallest first. For example, with max
        // = 2 and sizes 5, 1 and 9 arriving in that order, adding 9 raises the count to 3, so 1 is
        // removed and {5, 9} remains.
        var top = new PriorityQueue<FileInfo, long>();    // минимум по размеру — чтобы быстро вытеснять мелочь
        foreach (var root in c.Roots)
            foreach (var f in Walk.Files(root))
            {
                try
                {
                    // A file that vanishes or can't be read throws here and is skipped by the
                    // empty catch.
                    if (now - Walk.Touched(f) < age) continue;
                    top.Enqueue(f, f.Length);
                    if (top.Count > max) top.Dequeue();
                }
                catch { }
            }
        // TryDequeue returns the kept files from smallest to largest, so reversing the list puts
        // the largest first.
        var left = new List<FileInfo>();
        while (top.TryDequeue(out var f, out _)) left.Add(f);
        left.Reverse();                                    // крупные — вперёд
        return left;
    }

    // ---------- приложения на Electron ----------

    // Папки, которые могут оказаться сессией или настройками, а не кэшем.
    // Искомое должно быть Cache, GPUCache и кэш шейдеров, всё остальное не трогаем без отдельного решения.

    static IEnumerable<string> DiscoverElectron()
    {
        // These are vendor folders whose caches belong to the browser categories, and Mozilla is
        // not Chromium-based. Skipping them keeps their profile data out of Electron discovery.
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Google", "Microsoft", "Yandex", "BraveSoftware", "Opera Software", "Mozilla" };
        foreach (var root in new[] { Dirs.Roaming, Dirs.Local })
        {
            string[] apps;
            // A root that can't be listed contributes nothing; it does not stop the search of the
            // other root.
            try { apps = Directory.GetDirectories(root); } catch { continue; }
            foreach (var app in apps)
            {
                if (skip.Contains(Path.GetFileName(app))) continue;
                // Only application folders that hold a Local State file count, and only their
                // direct cache subfolders named in ElectronCacheDirs are yielded, each after
                // CleanAllowed approves it.
                if (!File.Exists(Path.Combine(app, "Local State"))) continue;   // признак Chromium
                foreach (var sub in ElectronCacheDirs)
                {
                    var dir = Path.Combine(app, sub);
                    if (Directory.Exists(dir) && Safety.CleanAllowed(dir)) yield return dir;
                }
            }
        }
    }

    // ---------- планирование: чтобы одна папка не входила в две категории ----------
    // Каждый корень относится к одной категории, остальные его пропускают.

    public static void Plan(IEnumerable<CleanItem> items)
    {
        // The taken list is shared by all categories in one Plan call, which is what lets an
        // earlier category keep a folder from later ones.
        var taken = new List<string>();
        // Two paths overlap if they are equal or one lies inside the other, compared
        // case-insensitively. The added backslash avoids false prefix matches: C:\X\Temp2 does not
        // start with C:\X\Temp\, so it does not clash with C:\X\Temp.
        bool Overlaps(string p)
        {
            foreach (var t in taken)
                if (p.Equals(t, StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith(t + '\\', StringComparison.OrdinalIgnoreCase)
                    || t.StartsWith(p + '\\', StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        foreach (var c in items)
        {
            var roots = new List<string>();
            // The Electron category is filled by discovery. Because "discord" comes earlier in the
            // list, any Discord cache folder that discovery finds is already taken and is skipped.
            IEnumerable<string> source = c.Id == "electron"
                ? DiscoverElectron()
                : c.Paths.SelectMany(Expand);
            foreach (var cand in source)
            {
                // GetFullPath normalises the path and the trailing backslash is trimmed, so the
                // equality and prefix tests in Overlaps compare paths in the same form.
                var p = Path.GetFullPath(cand).TrimEnd('\\');
                // The first claim wins. A candidate equal to, inside, or containing an already
                // taken path is dropped for this category.
                if (Overlaps(p)) continue;
                taken.Add(p);
                roots.Add(p);
            }
            // Roots is replaced each time Plan runs, so a category with no surviving candidates
            // ends up with an empty list.
            c.Roots = roots;
        }
    }

    /// <summary>
    /// Patterns without wildcards are returned as they stand if they exist. Wildcard patterns are
    /// resolved segment by segment from parts[0] plus a backslash, so the first segment is expected
    /// to be a drive such as C:. Wildcard segments in the middle match directories only, while a
    /// wildcard last segment matches files or directories. For example, Local\JetBrains\*\caches
    /// lists every folder under JetBrains, appends caches to each, and keeps only those that exist
    /// and are allowed.
    /// </summary>
    public static IEnumerable<string> Expand(string pattern)
    {
        if (!pattern.Contains('*') && !pattern.Contains('?'))
        {
            if ((Directory.Exists(pattern) || File.Exists(pattern)) && Safety.CleanAllowed(pattern))
                yield return pattern;
            yield break;
        }
        var parts = pattern.Split('\\');
        IEnumerable<string> cur = new[] { parts[0] + "\\" };
        for (int i = 1; i < parts.Length; i++)
        {
            var part = parts[i];
            bool last = i == parts.Length - 1;
            var next = new List<string>();
            foreach (var dir in cur)
            {
                // A path that doesn't exist, including a literal segment appended in the previous
                // step, drops out of the expansion here.
                if (!Directory.Exists(dir)) continue;
                // Enumeration that throws, for example on a folder the process can't read, adds
                // nothing for that directory and leaves the other branches unaffected.
                if (part.Contains('*') || part.Contains('?'))
                {
                    try
                    {
                        next.AddRange(last
                            ? Directory.EnumerateFileSystemEntries(dir, part, Walk.Shallow)
                            : Directory.EnumerateDirectories(dir, part, Walk.Shallow));
                    }
                    catch { }
                }
                else next.Add(Path.Combine(dir, part));
            }
            cur = next;
        }
        // The final candidates pass the same existence and CleanAllowed checks as non-wildcard
        // patterns.
        foreach (var p in cur)
            if ((Directory.Exists(p) || File.Exists(p)) && Safety.CleanAllowed(p)) yield return p;
    }

    // удаляет; занятое работающей системой по желанию переносит на перезагрузку
    public static Result Process(CleanItem c, bool delete, CancellationToken ct, bool scheduleLocked = false)
    {
        // The recycle bin ignores Roots and age. Removed is the bin's size before emptying minus
        // its size afterwards, so only the space actually freed is reported. An empty bin is never
        // emptied.
        if (c.Id == "recycle")
        {
            var (size, n) = Native.RecycleBinInfo();
            if (delete && n > 0) { Native.EmptyRecycleBin(); return new Result(size, (int)n, size - Native.RecycleBinInfo().size, 0, 0, 0); }
            return new Result(size, (int)n, 0, 0, 0, 0);
        }
        // With an age of 0 every file passes, except one whose timestamp lies in the future,
        // because its age comes out negative.
        var age = TimeSpan.FromHours(c.MinAgeHours);
        var now = DateTime.Now;
        long found = 0, removed = 0, lockedBytes = 0;
        int files = 0, locked = 0, sched = 0;
        // Scheduling deletion at reboot needs both the caller's request and an elevated process;
        // otherwise locked files are only counted.
        bool canSchedule = scheduleLocked && Safety.IsAdmin;

        foreach (var root in c.Roots)
        {
            // Each root is checked against CleanAllowed again when the cleanup runs.
            if (!Safety.CleanAllowed(root)) continue;
            foreach (var f in Walk.Files(root, ct))
            {
                // Cancellation breaks only out of the current root. When deleting, PruneEmpty
                // still runs for that root, and the outer loop moves on to the next root.
                if (ct.IsCancellationRequested) break;
                DateTime changed;
                long size;
                // A file that disappears or can't be read is skipped without being counted in
                // Found.
                try { changed = Walk.Touched(f); size = f.Length; }
                catch { continue; }
                if (now - changed < age) continue;

                // With delete false this is a dry run that only measures. Found and Files include
                // files that later fail to delete.
                found += size;
                files++;
                if (!delete) continue;
                try
                {
                    var a = f.Attributes;
                    // FileInfo.Delete fails on a read-only file, so any of these three attributes
                    // is reset to Normal first.
                    if ((a & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                        f.Attributes = FileAttributes.Normal;
                    f.Delete();
                    removed += size;
                }
                catch
                {
                    // Any exception from the attribute reset or from the delete counts as locked,
                    // not just a sharing violation.
                    locked++; lockedBytes += size;
                    // Scheduled counts a file only when DeleteOnReboot reports success.
                    if (canSchedule && Native.DeleteOnReboot(f.FullName)) sched++;
                }
            }
            // Once the files of this root are handled, the root and the age cutoff go to
            // Walk.PruneEmpty; this happens only when deleting.
            if (delete) Walk.PruneEmpty(root, age);
        }
        return new Result(found, files, removed, locked, lockedBytes, sched);
    }

    // ---------- История очисток ----------

    public sealed record HistoryEntry(DateTime When, long Bytes, string Details)
    {
        /// <summary>
        /// Used for display, giving day.month.year hours:minutes.
        /// </summary>
        public string WhenText => When.ToString("dd.MM.yyyy HH:mm");
        public string SizeText => Fmt.Size(Bytes);
    }

    /// <summary>
    /// Each line holds a yyyy-MM-dd HH:mm time, a tab, the total in bytes and a tab, then the
    /// details, for example "2000-01-31 12:00\t1048576\tpip: …".
    /// </summary>
    static string HistoryFile => Path.Combine(Dirs.AppData, "history.log"); // дата \t байты \t детали

    /// <summary>
    /// Logging never throws: any I/O failure is swallowed, so it can't turn a finished cleanup into
    /// an error. Details list each category that removed more than 0 bytes as a name and formatted
    /// size, separated by semicolons; the total is written as a raw byte count.
    /// </summary>
    public static void LogCleanup(long total, IEnumerable<(string, long)> parts, bool auto = false)
    {
        try
        {
            Directory.CreateDirectory(Dirs.AppData);
            var details = (auto ? "[по расписанию] " : "") + string.Join("; ", parts.Where(p => p.Item2 > 0)
                .Select(p => p.Item1 + ": " + Fmt.Size(p.Item2)));
            File.AppendAllText(HistoryFile,
                $"{DateTime.Now:yyyy-MM-dd HH:mm}\t{total}\t{details}{Environment.NewLine}");
        }
        catch { }
    }

    public static (DateTime When, long Bytes)? LastCleanup()
    {
        try
        {
            // Only the last non-blank line is parsed. If it is malformed, the result is null and
            // earlier lines are not tried. A missing file throws and also gives null.
            var last = File.ReadLines(HistoryFile).LastOrDefault(l => l.Trim().Length > 0);
            if (last is null) return null;
            var p = last.Split('\t');
            if (p.Length >= 2 && DateTime.TryParse(p[0], out var d) && long.TryParse(p[1], out var b))
                return (d, b);
        }
        catch { }
        return null;
    }

    public static List<HistoryEntry> History()
    {
        // Lines that don't parse are skipped. If reading fails partway, the entries already read
        // are still returned, because the list outlives the caught exception.
        var list = new List<HistoryEntry>();
        try
        {
            foreach (var line in File.ReadLines(HistoryFile))
            {
                // Only the third field becomes the details, and a line with just two fields gets
                // empty details.
                var p = line.Split('\t');
                if (p.Length >= 2 && DateTime.TryParse(p[0], out var d) && long.TryParse(p[1], out var b))
                    list.Add(new HistoryEntry(d, b, p.Length > 2 ? p[2] : ""));
            }
        }
        catch { }
        // The file is in append order, so reversing it puts the newest entry first.
        list.Reverse();
        return list;
    }
}
