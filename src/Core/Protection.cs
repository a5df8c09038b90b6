using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Metla.Core;

/// <summary>
/// Проверка программ на защиту. Ключевой принцип — двухстороннее суждение:
/// - поведенческие сигналы (скрытый запуск, закодированная команда, вредоносные расположения) — несмываемы;
/// - сигналы файла (подпись, происхождение, тип документа) — вычитаемые, их уравновешивают подтверждения подлинности.
/// </summary>
static class Protection
{
    const string DisabledStore = "Software\\Metla\\DisabledAutoruns";

    // ---------- справочники ----------

    static readonly HashSet<string> RiskyExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".scr", ".com", ".pif",
        ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta",
        ".msi", ".jar", ".lnk"
    };

    static readonly HashSet<string> DocExt = new(StringComparer.OrdinalIgnoreCase)
    { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".jpg", ".jpeg", ".png", ".txt", ".mp3", ".mp4", ".zip", ".rar" };

    static readonly HashSet<string> ScriptExt = new(StringComparer.OrdinalIgnoreCase)
    { ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta" };

    /// <summary>Расположения, где законные программы почти не живут, а вредоносные — охотно.</summary>
    static readonly string[] OddPlaces = new[]
    {
        Dirs.Temp, Dirs.J(Dirs.Local, "Temp"), Dirs.J(Dirs.SystemDrive, "Users", "Public"),
        Dirs.J(Dirs.Windows, "Temp"), Dirs.J(Dirs.Windows, "Tasks"), Dirs.J(Dirs.Windows, "tracing"),
        Dirs.J(Dirs.Windows, "System32", "Tasks"), Dirs.J(Dirs.Windows, "SysWOW64", "Tasks"),
        Dirs.J(Dirs.Windows, "System32", "spool", "drivers", "color"), Dirs.J(Dirs.Windows, "Registration", "CRMLog"),
    }.Select(p => p.TrimEnd('\\').ToLowerInvariant()).Distinct().ToArray();

    static readonly HashSet<string> AppDataRoots = new(StringComparer.OrdinalIgnoreCase)
        { Dirs.Roaming.TrimEnd('\\'), Dirs.Local.TrimEnd('\\'), Dirs.ProgramData.TrimEnd('\\'),
          Dirs.J(Dirs.User, "AppData", "LocalLow") };

    static readonly string[] UserDataRoots = new[]
        { Dirs.Roaming.TrimEnd('\\'), Dirs.Local.TrimEnd('\\'), Dirs.ProgramData.TrimEnd('\\'),
          Dirs.J(Dirs.User, "AppData", "LocalLow").TrimEnd('\\') };

    /// <summary>
    /// Издатели, которым есть за что доверять. Важно: сам по себе факт подписи не доверие —
    /// вирусы массово подписывают свои файлы украденными или фиктивными сертификатами,
    /// а при проверке цепочка не строится и такой файл выглядит «со сломанной подписью».
    /// </summary>
    static readonly string[] KnownPublishers = new[]
    {
        "Microsoft", "Google", "Mozilla", "Valve", "NVIDIA", "Intel", "Advanced Micro Devices", "AMD", "Realtek",
        "Adobe", "Oracle", "Apple", "Yandex", "Яндекс", "Kaspersky", "Logitech", "Razer", "Epic Games", "Discord",
        "Telegram", "Zoom", "Dropbox", "JetBrains", "Opera", "Brave", "Electronic Arts", "Ubisoft", "Blizzard",
        "Riot Games", "ASUSTeK", "Lenovo", "HP Inc", "Hewlett", "Dell", "Corsair", "Spotify", "Python Software Foundation",
        "GitHub", "Docker", "VMware", "Mail.Ru", "VK ", "Samsung", "Sony", "Avast", "AVG", "ESET", "Doctor Web",
        "Malwarebytes", "Notepad++", "Igor Pavlov", "win.rar", "VideoLAN", "OBS Project", "Wargaming", "Lesta",
        "CD PROJEKT", "Rockstar", "Take-Two", "Bethesda", "Mojang", "Cisco", "WireGuard", "OpenVPN", "Node.js", "Git",
        "Qualcomm", "MediaTek", "Broadcom", "Synaptics", "Elan", "Dolby", "Waves", "MSI", "Micro-Star", "GIGABYTE",
        "ASRock", "Acer", "Huawei", "Xiaomi", "Western Digital", "Seagate", "1C",
    };

    static string[] _trusted = Array.Empty<string>();
    static long _trustedAt;
    static readonly object TrustedLock = new();

    public static string Signer(string path)
    {
        string s = Native.VerifySignature(path).Signer;
        if (s.Length > 0)
        {
            return s;
        }

        try
        {
            string subject = X509Certificate.CreateFromSignedFile(path).Subject;
            Match m = Regex.Match(subject, @"CN=""?([^,""]+)");
            return m.Success ? m.Groups[1].Value.Trim() : subject;
        }
        catch
        {
            return "";
        }
    }

    // ---------- расположения ----------

    static bool InOddPlace(string path)
    {
        string lc = path.ToLowerInvariant();
        if (Safety.Under(Path.GetDirectoryName(lc) ?? "", OddPlaces))
        {
            return true;
        }

        return InAppDataRoot(lc);
    }

    /// <summary>Файл лежит прямо в корне AppData/ProgramData, а не в папке своей программы.</summary>
    static bool InAppDataRoot(string path) =>
        AppDataRoots.Contains((Path.GetDirectoryName(path) ?? "").TrimEnd('\\'));

    static bool InTempLike(string path) =>
        Safety.Under((Path.GetDirectoryName(path) ?? "").ToLowerInvariant(), OddPlaces);

    static bool InWindows(string path) =>
        path.StartsWith(Dirs.Windows + "\\", StringComparison.OrdinalIgnoreCase);

    static bool InWindowsSystem(string path) => InWindows(path) && !InTempLike(path);

    static bool InDownloads(string path) =>
        path.StartsWith(Dirs.Downloads + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>Папки установленных программ; список собирается не чаще раза в 10 минут.</summary>
    static string[] TrustedRoots()
    {
        lock (TrustedLock)
        {
            if (Environment.TickCount64 - _trustedAt < 600_000 && _trusted.Length != 0)
            {
                return _trusted;
            }

            var roots = new List<string> { Dirs.ProgramFiles, Dirs.ProgramFilesX86, Dirs.J(Dirs.Local, "Microsoft", "WindowsApps") };
            try
            {
                roots.AddRange(GameLibraries());
            }
            catch { }

            try
            {
                roots.AddRange(InstallLocations());
            }
            catch { }

            // Слишком общие папки не делают файл «установленным»
            HashSet<string> broad = new[]
            {
                Dirs.User, Dirs.Local, Dirs.Roaming, Dirs.ProgramData, Dirs.Desktop, Dirs.Downloads, Dirs.Documents,
                Dirs.Windows, Dirs.J(Dirs.User, "AppData"), Dirs.J(Dirs.Local, "Programs"), Dirs.J(Dirs.SystemDrive, "Users"),
            }.Select(x => x.TrimEnd('\\').ToLowerInvariant()).ToHashSet();

            _trusted = roots
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x =>
                {
                    try
                    {
                        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(x.Trim().Trim('"'))).TrimEnd('\\').ToLowerInvariant();
                    }
                    catch
                    {
                        return "";
                    }
                })
                .Where(x => x.Length > 3 && !broad.Contains(x) && !Safety.Under(x, OddPlaces))
                .Distinct()
                .ToArray();
            _trustedAt = Environment.TickCount64;
            return _trusted;
        }
    }

    static bool InTrustedPlace(string path) =>
        Safety.Under((Path.GetDirectoryName(path) ?? "").ToLowerInvariant(), TrustedRoots());

    internal static bool IsInstalledProgram(string path) =>
        path.Length > 3 && !InTempLike(path) && InTrustedPlace(path);

    /// <summary>Папки программ из записей «Установка и удаление программ».</summary>
    static IEnumerable<string> InstallLocations()
    {
        var list = new List<string>();
        foreach ((RegistryHive hive, RegistryView view) in new[]
                 {
                     (RegistryHive.LocalMachine, RegistryView.Registry64),
                     (RegistryHive.LocalMachine, RegistryView.Registry32),
                     (RegistryHive.CurrentUser, RegistryView.Default),
                 })
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey? uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall is null)
                {
                    continue;
                }

                foreach (string name in uninstall.GetSubKeyNames())
                {
                    try
                    {
                        using RegistryKey? app = uninstall.OpenSubKey(name);
                        string? location = app?.GetValue("InstallLocation")?.ToString();
                        if (location is not null && location.Length > 3)
                        {
                            list.Add(location);
                            continue;
                        }

                        string? icon = app?.GetValue("DisplayIcon")?.ToString();
                        if (icon is null || icon.Length <= 3)
                        {
                            continue;
                        }

                        string exe = Environment.ExpandEnvironmentVariables(icon.Split(',')[0].Trim().Trim('"'));
                        if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && Path.IsPathRooted(exe) && File.Exists(exe))
                        {
                            string? dir = Path.GetDirectoryName(exe);
                            if (dir is not null && dir.Length > 3)
                            {
                                list.Add(dir);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        return list;
    }

    /// <summary>Библиотеки игр Steam, Epic и GOG — туда ставятся программы без подписи.</summary>
    static IEnumerable<string> GameLibraries()
    {
        var list = new List<string>();
        var steam = new List<string>();
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            string? path = key?.GetValue("SteamPath")?.ToString();
            if (path is not null && path.Length > 3)
            {
                steam.Add(path.Replace('/', '\\'));
            }
        }
        catch { }

        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
            string? path = key?.GetValue("InstallPath")?.ToString();
            if (path is not null && path.Length > 3)
            {
                steam.Add(path);
            }
        }
        catch { }

        foreach (string root in steam.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            list.Add(root);
            try
            {
                string vdf = File.ReadAllText(Dirs.J(root, "steamapps", "libraryfolders.vdf"));
                foreach (Match m in Regex.Matches(vdf, @"""path""\s+""([^""]+)"""))
                {
                    list.Add(Dirs.J(m.Groups[1].Value.Replace("\\\\", "\\"), "steamapps"));
                }
            }
            catch { }
        }

        try
        {
            string manifests = Dirs.J(Dirs.ProgramData, "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (Directory.Exists(manifests))
            {
                foreach (string item in Directory.EnumerateFiles(manifests, "*.item"))
                {
                    try
                    {
                        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(item));
                        if (doc.RootElement.TryGetProperty("InstallLocation", out JsonElement loc))
                        {
                            string? path = loc.GetString();
                            if (path is not null && path.Length > 3)
                            {
                                list.Add(path);
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }

        try
        {
            using RegistryKey? gog = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games");
            foreach (string name in gog?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using RegistryKey? game = gog!.OpenSubKey(name);
                string? path = game?.GetValue("path")?.ToString();
                if (path is not null && path.Length > 3)
                {
                    list.Add(path);
                }
            }
        }
        catch { }

        return list;
    }

    static bool IsKnownPublisher(string signer) =>
        signer.Length > 0 && KnownPublishers.Any(k => signer.Contains(k, StringComparison.OrdinalIgnoreCase));

    // ---------- фундамент суждения ----------

    static readonly ConcurrentDictionary<string, (long, long, FileFacts)> FactsCache =
        new(StringComparer.OrdinalIgnoreCase);

    sealed class FileFacts
    {
        public long Size;
        public DateTime Created;
        public DateTime Modified;
        public bool Hidden;
        public bool IsPe;
        public bool IsDotNet;
        public double Entropy;
        public int Zone;
        public SignatureInfo Sig = SignatureInfo.None;
        public bool HasVersion = true;
        public string Packer = "";
        public string Company = "";
    }

    /// <summary>Всё, что можно понять о файле, собирается один раз; результат кэшируется по размеру и времени записи.</summary>
    static FileFacts? Facts(string path)
    {
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            if (!info.Exists)
            {
                return null;
            }
        }
        catch
        {
            return null;
        }

        long mt = info.LastWriteTimeUtc.Ticks;
        if (FactsCache.TryGetValue(path, out (long, long, FileFacts) key) && key.Item1 == info.Length && key.Item2 == mt)
        {
            return key.Item3;
        }

        var f = new FileFacts { Size = info.Length, Modified = info.LastWriteTime };
        try
        {
            f.Created = info.CreationTime;
            f.Hidden = (info.Attributes & FileAttributes.Hidden) != 0;
        }
        catch { }

        // Подпись проверяем только у того, что может исполняться. Для десятков тысяч прочих
        // файлов (изображения, тексты, архивы) проверка подписи — лишняя работа без смысла.
        if (RiskyExt.Contains(info.Extension) || info.Extension.Length == 0)
        {
            f.Sig = Native.VerifySignature(path);
        }

        ReadPe(path, f);

        if (f.IsPe && !f.Sig.IsValid)
        {
            try
            {
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(path);
                f.HasVersion = !string.IsNullOrWhiteSpace(v.FileVersion) || !string.IsNullOrWhiteSpace(v.ProductName)
                               || !string.IsNullOrWhiteSpace(v.CompanyName);
                f.Company = v.CompanyName?.Trim() ?? "";
            }
            catch { }
        }

        f.Zone = ZoneOf(path);
        FactsCache[path] = (info.Length, mt, f);
        return f;
    }

    /// <summary>Зона загрузки из альтернативного потока Windows — так браузер помечает всё скачанное.</summary>
    static int ZoneOf(string path)
    {
        try
        {
            using var s = new StreamReader(path + ":Zone.Identifier");
            Match m = Regex.Match(s.ReadToEnd(), @"ZoneId\s*=\s*(\d)");
            return m.Success ? m.Groups[1].Value[0] - '0' : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Имена секций PE, которые оставляют известные упаковщики и протекторы.</summary>
    static readonly string[] PackerSections =
    {
        "UPX0", "UPX1", "UPX2", ".aspack", ".adata", ".themida", ".winlice", ".vmp0", ".vmp1", ".vmp2",
        ".MPRESS1", ".MPRESS2", ".petite", "PEC2", ".nsp0", ".nsp1", ".enigma1", ".enigma2", "PELOCKnt",
        ".perplex", ".yP", ".ccg", "ExeS", ".packed", "kkrunchy", ".boom",
    };

    /// <summary>По заголовку PE узнаём, .NET-сборка ли это, упакован ли файл и какая энтропия у секции кода.</summary>
    static void ReadPe(string path, FileFacts f)
    {
        try
        {
            using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            byte[] head = new byte[0x1000];
            int n = fs.Read(head, 0, head.Length);
            if (n < 512 || head[0] != 'M' || head[1] != 'Z')
            {
                return;
            }

            int e = BitConverter.ToInt32(head, 0x3C);
            if (e <= 0 || e + 24 > n || head[e] != 'P' || head[e + 1] != 'E' || head[e + 2] != 0 || head[e + 3] != 0)
            {
                return;
            }

            f.IsPe = true;
            int sections = BitConverter.ToUInt16(head, e + 6);
            int optSize = BitConverter.ToUInt16(head, e + 20);
            int opt = e + 24;
            if (opt + 2 > n)
            {
                return;
            }

            bool is64 = BitConverter.ToUInt16(head, opt) == 0x20B;
            int dirs = opt + (is64 ? 112 : 96);
            if (dirs + 120 <= n && BitConverter.ToUInt32(head, dirs + 112) != 0)
            {
                f.IsDotNet = true;
            }

            int table = opt + optSize;
            (long off, long len) code = (0, 0);
            for (int i = 0; i < Math.Min(sections, 96) && table + 40 * (i + 1) <= n; i++)
            {
                int o = table + 40 * i;
                string name = Encoding.ASCII.GetString(head, o, 8).TrimEnd('\0', ' ');
                if (f.Packer.Length == 0 && PackerSections.Any(p => name.Equals(p, StringComparison.OrdinalIgnoreCase)))
                {
                    f.Packer = name.TrimStart('.').TrimEnd('0', '1', '2').ToUpperInvariant();
                }

                uint rawSize = BitConverter.ToUInt32(head, o + 16), rawOff = BitConverter.ToUInt32(head, o + 20);
                uint chars = BitConverter.ToUInt32(head, o + 36);
                if (code.len == 0 && (chars & 0x20000020) != 0 && rawSize > 0)
                {
                    code = (rawOff, rawSize);
                }
            }

            if (code.len < 4096 || f.IsDotNet || code.off + code.len > fs.Length)
            {
                return;
            }

            byte[] body = new byte[(int)Math.Min(code.len, 1L << 20)];
            fs.Position = code.off;
            int read = 0, x;
            while (read < body.Length && (x = fs.Read(body, read, body.Length - read)) > 0)
            {
                read += x;
            }

            f.Entropy = Entropy(body, read);
        }
        catch { }
    }

    static double Entropy(byte[] data, int len)
    {
        if (len <= 0)
        {
            return 0;
        }

        Span<int> counts = stackalloc int[256];
        for (int i = 0; i < len; i++)
        {
            counts[data[i]]++;
        }

        double h = 0;
        foreach (int c in counts)
        {
            if (c != 0)
            {
                double p = (double)c / len;
                h -= p * Math.Log2(p);
            }
        }

        return h;
    }

    public static string ResolveCommand(string cmd)
    {
        cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
        if (cmd.StartsWith("\\??\\") || cmd.StartsWith("\\\\?\\"))
        {
            cmd = cmd[4..];
        }

        string fallback = ResolveSimple(cmd);

        // Настоящую программу часто прячут за оболочками (cmd /c "…", conhost --headless …).
        // Без этого такие записи автозагрузки проверяются как сам cmd.exe и безобидно считаются своими.
        for (int depth = 0; depth < 3; depth++)
        {
            (string arg, bool shell) = Unwrap(cmd) ?? default;
            if (arg is null)
            {
                break;
            }

            string inner = shell ? arg : ResolveSimple(arg);
            if (!File.Exists(inner))
            {
                break;
            }

            fallback = inner;
            if (shell)
            {
                break;
            }

            cmd = arg;
        }

        return fallback;
    }

    /// <summary>Первый токен команды и хвост после него (с учётом кавычек).</summary>
    static (string first, string rest) FirstToken(string cmd)
    {
        cmd = cmd.Trim();
        if (cmd.StartsWith('"'))
        {
            int q = cmd.IndexOf('"', 1);
            return q > 0 ? (cmd.Substring(1, q - 1), cmd[(q + 1)..].Trim()) : (cmd.Trim('"'), "");
        }

        int sp = cmd.IndexOfAny(new[] { ' ', '\t' });
        return sp > 0 ? (cmd[..sp], cmd[(sp + 1)..].Trim()) : (cmd, "");
    }

    /// <summary>Обёртки, за которыми прячут настоящую программу (возвращает её и признак «уже полный путь»).</summary>
    static (string arg, bool shell)? Unwrap(string cmd)
    {
        (string first, string rest) = FirstToken(cmd);
        if (rest.Length == 0)
        {
            return null;
        }

        string full = Path.GetFileNameWithoutExtension(first).ToLowerInvariant();
        switch (full)
        {
            case "cmd":
            {
                Match m = Regex.Match(rest, @"^/[ck]\s+(start\s+(/\w+\s+)*(""[^""]*""\s+)?)?(.+)$", RegexOptions.IgnoreCase);
                return m.Success ? (m.Groups[4].Value.Trim(), false) : null;
            }

            case "conhost":
            {
                Match m = Regex.Match(rest, @"^(--headless\s+)+(.+)$", RegexOptions.IgnoreCase);
                return m.Success ? (m.Groups[2].Value.Trim(), false) : null;
            }

            case "explorer":
                // explorer с путём запускает этот файл; ключи (/select и подобные) не разворачиваются
                return rest.StartsWith('/') ? null : (rest, false);

            case "pcalua":
            {
                Match m = Regex.Match(rest, @"(?:^|\s)-a\s+(.+)$", RegexOptions.IgnoreCase);
                return m.Success ? (m.Groups[1].Value.Trim(), false) : null;
            }

            case "forfiles":
            {
                Match m = Regex.Match(rest, @"(?:^|\s)/c\s+""([^""]+)""", RegexOptions.IgnoreCase);
                return m.Success ? (m.Groups[1].Value.Trim(), false) : null;
            }

            case "powershell":
            case "pwsh":
            {
                // powershell -File "%APPDATA%\…" — проверяется сам скрипт. -Command / -EncodedCommand остаются как есть.
                Match m = Regex.Match(" " + rest, @"\s-f(ile)?\s+(""[^""]+""|\S+)", RegexOptions.IgnoreCase);
                return m.Success ? (Environment.ExpandEnvironmentVariables(m.Groups[2].Value.Trim('"')), true) : null;
            }

            default:
                return null;
        }
    }

    /// <summary>Один слой разбора до Unwrap: путь к файлу по обычному командному правилу Windows.</summary>
    static string ResolveSimple(string cmd)
    {
        (string file, string args) = Programs.SplitCommand(cmd);
        string name = Path.GetFileName(file).ToLowerInvariant();

        // rundll32/wscript/mshta: настоящий файл прокладывают после запятой или в конце аргумента
        if (name is "rundll32.exe" or "rundll32" or "wscript.exe" or "cscript.exe" or "mshta.exe" or "regsvr32.exe")
        {
            string a = args.Trim();
            string pick = a.StartsWith('"') ? (a.Split('"', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "")
                                            : a.Split(' ', ',')[0];
            if (pick.StartsWith('/'))
            {
                pick = a.Split(' ').LastOrDefault(x => !x.StartsWith('/'))?.Trim('"') ?? pick;
            }

            if (pick.Length > 3)
            {
                return Environment.ExpandEnvironmentVariables(pick.Split(',')[0]);
            }
        }

        if (!Path.IsPathRooted(file))
        {
            string exe = file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? file : file + ".exe";
            foreach (string dir in new[] { Path.Combine(Dirs.Windows, "System32"), Path.Combine(Dirs.Windows, "System32", "WindowsPowerShell", "v1.0"), Dirs.Windows })
            {
                string candidate = Path.Combine(dir, exe);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return file;
    }

    static string? SuspiciousCommand(string command)
    {
        string lc = command.ToLowerInvariant();
        if (Regex.IsMatch(lc, @"(powershell|pwsh).*(\s-(e|ec|en|enc|enco\w*|encodedcommand)\s+[a-z0-9+/=]{20,}|frombase64|downloadstring|downloadfile|\biex\b|invoke-expression|invoke-webrequest.*\|\s*iex)"))
        {
            return "скрыто запускает команду PowerShell";
        }

        if (Regex.IsMatch(lc, @"\b(javascript|vbscript):"))
        {
            return "запускает встроенный скрипт (javascript:/vbscript:)";
        }

        if (Regex.IsMatch(lc, @"(mshta|wscript|cscript|rundll32|regsvr32)(\.exe)?\b.*(https?://|\.vbs|\.js\b|\.jse|\.hta|scrobj)"))
        {
            return "запускает скрипт через системную утилиту";
        }

        if (Regex.IsMatch(lc, @"(cmd(\.exe)?\s+/c|powershell).*https?://"))
        {
            return "командная строка скачивает что-то из интернета";
        }

        return null;
    }

    /// <summary>PowerShell, скрытый через -WindowStyle Hidden, — обычный приём автозагрузок.
    /// Вредоносной такую запись делает не само скрытие, а то, что запускается не штатный
    /// для Windows скрипт (отсюда и оговорка про «-File»).</summary>
    static (int pts, string why)? HiddenPs(string command)
    {
        if (!Regex.IsMatch(command.ToLowerInvariant(), @"(powershell|pwsh)(\.exe)?""?\s.*-w(indowstyle)?\s+h(idden)?\b")
            || SuspiciousCommand(command) is not null)
        {
            return null;
        }

        Match m = Regex.Match(" " + command, @"\s-f(ile)?\s+(""[^""]+""|\S+)", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            string file = Environment.ExpandEnvironmentVariables(m.Groups[2].Value.Trim('"'));
            if (Path.IsPathRooted(file) && !InWindowsSystem(file) && !InTrustedPlace(file))
            {
                return (4, "PowerShell скрыто запускает скрипт не из папки программ");
            }
        }

        return (2, "PowerShell запускается скрыто");
    }

    /// <summary>Штатные программы Windows, которыми массово пользуются загрузчики и бэкдоры:
    /// LOLBin — настоящие программы плюс признак запуска из сети.</summary>
    static string? LolBin(string command)
    {
        string lc = command.ToLowerInvariant();
        if (Regex.IsMatch(lc, @"certutil(\.exe)?\b.*(-urlcache|/urlcache|-verifyctl|https?://)"))
        {
            return "certutil скачивает файл из интернета";
        }

        if (Regex.IsMatch(lc, @"bitsadmin(\.exe)?\b.*(/transfer|/addfile|/download|/setnotifycmdline)"))
        {
            return "bitsadmin скачивает файл в фоне";
        }

        if (Regex.IsMatch(lc, @"regsvr32(\.exe)?\b.*(/i:\s*""?https?|scrobj)"))
        {
            return "regsvr32 загружает скрипт из сети";
        }

        if (Regex.IsMatch(lc, @"mshta(\.exe)?\b.*(https?://|javascript:|vbscript:)"))
        {
            return "mshta выполняет скрипт из сети";
        }

        if (Regex.IsMatch(lc, @"msiexec(\.exe)?\b.*/q.*https?://"))
        {
            return "msiexec тихо ставит пакет из интернета";
        }

        if (Regex.IsMatch(lc, @"wmic(\.exe)?\b.*process\s+call\s+create"))
        {
            return "wmic запускает скрытый процесс";
        }

        return null;
    }

    /// <summary>Намеренная путаница в команде: символы ^ для cmd, вырывание подстрок, огромный закодированный блок.</summary>
    static string? Obfuscated(string command)
    {
        if (command.Length < 80)
        {
            return null;
        }

        string lc = command.ToLowerInvariant();
        if (!Regex.IsMatch(lc, @"\b(powershell|pwsh|cmd|wscript|cscript|mshta)(\.exe)?\b"))
        {
            return null;
        }

        if (command.Count(c => c == '^') >= 10 || Regex.IsMatch(lc, @"%[a-z_]+:~-?\d+,\d+%.*%[a-z_]+:~-?\d+,\d+%"))
        {
            return "командная строка запутана (обфускация)";
        }

        if (Regex.IsMatch(command, @"[A-Za-z0-9+/]{300,}={0,2}"))
        {
            return "в командной строке длинный закодированный блок";
        }

        return null;
    }

    /// <summary>Признаки майнера: характерный пул/аргументы и имя исполняемого файла.</summary>
    static (bool name, bool args) Miner(string file, string command)
    {
        bool named = file.Length > 0
            && MinerName.IsMatch(Path.GetFileNameWithoutExtension(file));
        bool args = command.Length > 0 && MinerArgs.IsMatch(command);
        return (named, args);
    }

    static readonly Regex MinerName = new(@"^(xmrig.*|xmr-stak.*|nheqminer|ethminer|cpuminer.*|minerd|phoenixminer|t-rex|lolminer|gminer|miner|nbminer|teamredminer|srbminer.*|cgminer|bfgminer|nanominer|ccminer.*|nicehash.*|excavator|bminer|claymore.*|wildrig.*|rigel|onezerominer)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    static readonly Regex MinerArgs = new(
        @"stratum\d?\+(tcp|ssl|tls)://|--donate-level|--cpu-max-threads-hint|--randomx"
        + @"|(^|\s)(-a|--algo)[\s=]+(rx/0|randomx|cryptonight|cn/|kawpow|ethash|etchash|autolykos|equihash|ghostrider)"
        + @"|(-o|--url)[\s=]+\S*(pool|nicehash|nanopool|2miners|f2pool|hashvault|moneroocean|minexmr|supportxmr|herominers)"
        + @"|\b4[0-9AB][1-9A-HJ-NP-Za-km-z]{93}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Продвинутые скрипты: внутри файла качают что-то из сети и сразу запускают.</summary>
    static string? ScriptContent(string path, long size)
    {
        if (size > 512 * 1024)
        {
            return null;
        }

        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch
        {
            return null;
        }

        string lc = text.ToLowerInvariant();
        if (LolBin(lc) is string lol)
        {
            return lol;
        }

        // классика: IEX (New-Object Net.WebClient).DownloadString('http://...')
        if ((lc.Contains("frombase64string") || lc.Contains("downloadstring") || lc.Contains("downloaddata")))
        {
            if (Regex.IsMatch(lc, @"\biex\b|invoke-expression|\[reflection\.assembly\]::load|\.invoke\("))
            {
                return "скрипт скачивает или раскодирует и сразу выполняет код";
            }
        }

        if (Regex.IsMatch(lc, @"powershell(\.exe)?\b[^\r\n]*\s-(e|en|enc|encodedcommand)\s+[a-z0-9+/=]{40,}"))
        {
            return "скрипт запускает закодированную команду PowerShell";
        }

        if (lc.Contains("wscript.shell"))
        {
            // скачивание через WinHttp/XmlHttp плюс запуск — типичный ransom/backdoor downloader
            if ((lc.Contains("msxml2.xmlhttp") || lc.Contains("winhttp.winhttprequest") || lc.Contains("adodb.stream"))
                && (lc.Contains("http")))
            {
                return "скрипт скачивает файл из интернета и запускает его";
            }
        }

        // длинный закодированный блок, который скрипт раскодирует
        if (Regex.IsMatch(text, @"[A-Za-z0-9+/]{2000,}={0,2}") && Regex.IsMatch(lc, @"frombase64|atob\(|base64|decode"))
        {
            return "в скрипте спрятан большой закодированный блок";
        }

        return null;
    }

    static string L(string fmt, params object[] args) => string.Format(Loc.T(fmt), args);

    // ---------- единое суждение об одном файле ----------

    /// <summary>
    /// Все признаки файла собраны в одну оценку, а не сразу в вердикт.
    /// Имя, расположение и подпись считаются отдельными сигналами, и выносится один вердикт:
    /// поведенческие признаки не вычитаются, свойства файла уравновешиваются подтверждениями подлинности.
    /// </summary>
    sealed class Rep
    {
        public int Behavior;                 // несмываемые поведенческие пункты
        public int FilePts;                  // свойства самого файла (вычитаются)
        public int Trust;                    // подтверждения подлинности
        public int Signals;                  // сколько всего признаков
        public int Strong;                   // из них значимых (4+ очка)
        public bool Danger;                  // есть явная угроза — подпись не прощает
        public bool Unscanned;               // антивирус не проверил файл — итог считается неполным
        public long Size;
        public List<string> Why { get; } = new();
        public string Good = "";
        public string Publisher = "";

        public void B(int pts, string why) { Behavior += pts; Note(pts, why); }
        public void F(int pts, string why) { FilePts += pts; Note(pts, why); }
        public void T(int pts, string why) { Trust += pts; if (Good.Length == 0) { Good = why; } }
        public void Bad(string why) { Danger = true; Why.Insert(0, Loc.T(why)); }

        void Note(int pts, string why)
        {
            Signals++;
            if (pts >= 4)
            {
                Strong++;
            }

            Why.Add(Loc.T(why));
        }

        public int Score => Behavior + Math.Max(0, FilePts - Trust);

        public Risk Risk => Danger || Score >= 7 ? Risk.Danger
                            : Score >= 4 && (Strong > 0 || Signals >= 2) ? Risk.Suspicious
                            : Score >= 2 ? Risk.Info : Risk.Ok;

        /// <summary>Без явной угрозы это просто «есть свойства, о которых знает пользователь».</summary>
        public string Detail(string fallback)
        {
            if (Risk != Risk.Ok && Why.Count > 0)
            {
                var list = new List<string>(Why);
                if (Unscanned && !Danger)
                {
                    list.Add(Loc.T(Size > AmsiScanner.MaxFileBytes ? "больше 64 МБ — антивирус его не проверял" : "антивирусу не удалось прочитать файл"));
                }

                return string.Join("; ", list);
            }

            return Good.Length > 0 ? Loc.T(Good) : Loc.T(fallback);
        }
    }

    /// <summary>Суждение о записи автозагрузки, службе или задаче: файл вместе с его командной строкой.</summary>
    static (Risk risk, string detail, string publisher) Judge(string file, string command, AmsiScanner? amsi, string context = "autorun")
    {
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
        {
            string? symptom = command.Length > 0 ? new[] { SuspiciousCommand(command), LolBin(command), Obfuscated(command) }.FirstOrDefault(x => x is not null) : null;
            return symptom is null
                ? (Risk.Info, "файл не найден — запись осталась после удаления программы", "")
                : (Risk.Suspicious, Loc.T(symptom), "");
        }

        Rep rep = Assess(file, command, amsi, context, alwaysAmsi: false);
        return (rep.Risk, rep.Detail("без цифровой подписи, но признаков угрозы нет"), rep.Publisher);
    }

    static Rep Assess(string file, string command, AmsiScanner? amsi, string context, bool alwaysAmsi, bool forceAmsi = false)
    {
        var rep = new Rep();

        // Сначала поведение — его не может исправить никакая подпись.
        if (command.Length > 0)
        {
            if (SuspiciousCommand(command) is { } hidden)
            {
                rep.B(4, hidden);
            }

            if (LolBin(command) is { } lol)
            {
                rep.B(4, lol);
            }

            if (Obfuscated(command) is { } obf)
            {
                rep.B(4, obf);
            }

            if (HiddenPs(command) is { } hp)
            {
                rep.B(hp.pts, hp.why);
            }
        }

        FileFacts? facts = Facts(file);
        if (facts is null)
        {
            return rep;
        }

        rep.Size = facts.Size;
        string name = Path.GetFileName(file), ext = Path.GetExtension(file);
        SignatureInfo sig = facts.Sig;
        rep.Publisher = sig.Signer;

        if (name.Contains('\u202E'))
        {
            rep.Bad("в имени скрытый символ, переворачивающий текст (RLO)");
        }

        string inner = Path.GetExtension(Path.GetFileNameWithoutExtension(name));
        if (DocExt.Contains(inner) && RiskyExt.Contains(ext) && !ext.Equals(".dll", StringComparison.OrdinalIgnoreCase))
        {
            rep.B(sig.IsValid ? 2 : 4, L("двойное расширение: {0}{1}", inner, ext));
        }

        if (Regex.IsMatch(name, @"\s{5,}\.\w+$"))
        {
            rep.B(4, "скрытое длинными пробелами расширение (RTLO)");
        }

        bool inWindows = InWindowsSystem(file);
        if (IsMasquerade(file))
        {
            if (!sig.IsValid)
            {
                rep.Bad(L("имя системного файла {0}, но лежит не в папке Windows", name));
            }
            else if (!sig.Signer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
            {
                rep.B(4, L("имя системного файла {0}, но лежит не в папке Windows", name));
            }
            else
            {
                rep.B(2, L("копия системного файла под именем {0} вне папки Windows", name));
            }
        }
        else if (!inWindows && !sig.IsValid && facts.IsPe && LooksLikeSystem(name))
        {
            rep.B(4, L("имя похоже на системный файл {0} — так маскируются вредоносы", name));
        }

        switch (sig.State)
        {
            case SignatureState.Valid:
                rep.T(3, sig.Signer.Length > 0 ? L("подписан: {0}", sig.Signer) : "подписан");
                if (IsKnownPublisher(sig.Signer))
                {
                    rep.T(2, "");
                }

                break;
            case SignatureState.CatalogValid:
                rep.T(4, sig.Signer.Length > 0 ? L("подписан через каталог Windows: {0}", sig.Signer) : "подписан через каталог Windows");
                break;
            case SignatureState.Invalid:
                rep.B(4, "цифровая подпись повреждена или подделана — файл менялся после подписания, так поступают вредоносы");
                break;
            case SignatureState.Expired:
                rep.F(1, "срок цифровой подписи истёк");
                break;
            case SignatureState.Untrusted:
                rep.F(1, "цифровая подпись не от доверенного центра");
                break;
        }

        bool atTemp = InTempLike(file), atRoaming = InAppDataRoot(file), atDownloads = InDownloads(file);
        bool trusted = !atTemp && (inWindows || InTrustedPlace(file));

        if (inWindows)
        {
            rep.T(3, "стоит в папке Windows");
        }
        else if (trusted)
        {
            rep.T(2, "установлен в папку программ системы");
        }

        // без подписи: то, о чём велит знать конечный пользователь
        bool risky = facts.IsPe || ScriptExt.Contains(ext);
        bool unsigned = !sig.IsValid;
        bool atData = !trusted && !atTemp && UserDataRoots.Any(r => file.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase));

        if (risky && unsigned)
        {
            int u = facts.IsPe ? 2 : 1;
            if (atTemp)
            {
                rep.F(u, "лежит во временной папке");
            }
            else if (atRoaming)
            {
                rep.F(u, "лежит в папке профиля, а не в папке программ");
            }

            // скачанное и свежее само по себе ничем не плохо; только вместе с другими признаками
            bool fresh = DateTime.Now - facts.Created < TimeSpan.FromDays(3) || DateTime.Now - facts.Modified < TimeSpan.FromDays(3);
            bool web = facts.Zone >= 3;
            if (facts.IsPe && ((fresh && (atTemp || atRoaming || atDownloads || atData)) || web))
            {
                rep.F(1, fresh && web ? "недавно скачан из интернета" : web ? "скачан из интернета" : "появился недавно");
            }

            if (facts.Hidden && !inWindows)
            {
                rep.F(1, "файл с атрибутом скрытый");
            }

            if ((context == "autorun" || context == "service") && (atTemp || atRoaming))
            {
                rep.F(1, "запускается при входе в систему");
            }
            else if ((context == "autorun" || context == "service") && atData && facts.IsPe)
            {
                rep.F(2, "при каждом входе в Windows запускается программа не из папки программ");
            }

            if (atData && facts.IsPe && Regex.IsMatch(file, @"\\(Microsoft|Windows|Intel|NVIDIA|Google)\\", RegexOptions.IgnoreCase))
            {
                rep.F(2, "лежит в папке другой программы, а не своей");
            }
        }

        if (facts.IsPe && unsigned)
        {
            if (facts.Packer.Length > 0)
            {
                // сам по себе факт упаковки — не улика, он лишь повод для проверки поведения и антивирусом
                rep.F(1, L("упакован {0} — так прячут код от антивирусов", facts.Packer));
            }
            else if (facts.Entropy > 7.3)
            {
                rep.F(1, "содержимое плотно зашифровано — характерно для упаковщиков");
            }

            if (!facts.HasVersion && ext.Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                rep.F(1, "у программы нет сведений о разработчике и версии, как обычно у настоящих, но вне папки Windows это заведомо не системный файл");
            }

            // В свойствах написано «Microsoft», а подписи Microsoft нет — способ выдать себя за системный компонент
            if (!inWindows && facts.Company.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
                && ext.Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                rep.F(!trusted && (context == "autorun" || context == "service" || context == "process") ? 3 : 1,
                    "в свойствах указан Microsoft, но подписи Microsoft нет");
            }

            if (DateTime.Now - facts.Created > TimeSpan.FromDays(30) && DateTime.Now - facts.Modified > TimeSpan.FromDays(30))
            {
                rep.T(1, "файл внесён в систему больше месяца назад, но его время записи свежее");
            }
        }

        if (ext.Equals(".pif", StringComparison.OrdinalIgnoreCase)
            || (ext.Equals(".scr", StringComparison.OrdinalIgnoreCase) && !inWindows))
        {
            rep.F(4, L("файл {0} вне папки Windows — частый способ маскировки", ext));
        }

        if (ScriptExt.Contains(ext) && ScriptContent(file, facts.Size) is { } content)
        {
            rep.B(4, content);
        }

        (bool minerName, bool minerArgs) = Miner(file, command);
        if (minerName || minerArgs)
        {
            // подписанный майнер в папке программ — это, как правило, легитимное ПО
            bool safe = sig.IsValid && trusted;
            if (minerArgs)
            {
                rep.B(safe ? 2 : 5, "подключается к пулу для майнинга криптовалюты");
            }
            else
            {
                rep.B(safe ? 2 : 4, "похоже на майнер криптовалюты");
            }
        }

        bool cleanKnown = sig.State == SignatureState.Valid && IsKnownPublisher(sig.Signer);
        if (amsi is not null && (alwaysAmsi ? !cleanKnown || forceAmsi : !sig.IsValid || !trusted))
        {
            bool? av = amsi.IsMalicious(file);
            if (av == true)
            {
                rep.Bad("обнаружено антивирусным движком (AMSI)");
            }
            else if (av is null && amsi.Available)
            {
                rep.Unscanned = true;
            }
        }

        return rep;
    }

    // ==================== АВТОЗАГРУЗКА ====================

    public static List<Threat> Autoruns(AmsiScanner amsi, IProgress<string>? progress, CancellationToken ct)
    {
        var list = new List<Threat>();
        string[] runKeys =
        {
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
            @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
        };

        foreach ((RegistryHive hive, RegistryView view, string label) in new[]
                 {
                     (RegistryHive.CurrentUser, RegistryView.Default, "HKCU"),
                     (RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM"),
                     (RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM (32-бит)"),
                 })
        {
            foreach (string sub in runKeys)
            {
                try
                {
                    using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using RegistryKey? key = baseKey.OpenSubKey(sub);
                    if (key is null)
                    {
                        continue;
                    }

                    foreach (string name in key.GetValueNames())
                    {
                        if (ct.IsCancellationRequested)
                        {
                            return list;
                        }

                        string command = key.GetValue(name)?.ToString() ?? "";
                        if (command.Length == 0)
                        {
                            continue;
                        }

                        progress?.Report("Автозагрузка: " + name);
                        string file = ResolveCommand(command);
                        (Risk risk, string detail, string pub) = Judge(file, command, amsi, "autorun");
                        list.Add(new Threat
                        {
                            Group = "autorun", Kind = "Автозагрузка", Title = name.Length > 0 ? name : Path.GetFileName(file),
                            Path = file, Command = command, Risk = risk, Detail = detail, Publisher = pub,
                            Autorun = new AutorunRef("reg", label + "\\" + sub, name, hive, view),
                        });
                    }
                }
                catch { }
            }
        }

        foreach (string dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Startup), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) })
        {
            if (!Directory.Exists(dir))
            {
                continue;
            }

            foreach (string path in Directory.EnumerateFiles(dir))
            {
                if (ct.IsCancellationRequested)
                {
                    return list;
                }

                if (Path.GetFileName(path).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                (string? target, string? args) = path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? Programs.Lnk(path) : default;
                bool withArgs = target is not null && !string.IsNullOrEmpty(args);
                string command = target is null ? path : withArgs ? "\"" + target + "\" " + args : target;
                string file = withArgs ? ResolveCommand(command) : target ?? path;
                (Risk risk, string detail, string pub) = Judge(file, command, amsi, "autorun");

                // скрипт прямо в папке автозагрузки — сам по себе повод присмотреться
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (!path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && RiskyExt.Contains(ext) && risk < Risk.Suspicious
                    && ext is ".vbs" or ".js" or ".bat" or ".cmd" or ".ps1" or ".hta")
                {
                    risk = Risk.Suspicious;
                    detail = "скрипт в папке автозагрузки";
                }

                list.Add(new Threat
                {
                    Group = "autorun", Kind = "Автозагрузка", Title = Path.GetFileNameWithoutExtension(path),
                    Path = file, Command = command, Risk = risk, Detail = detail, Publisher = pub,
                    Autorun = new AutorunRef("file", path, "", RegistryHive.CurrentUser, RegistryView.Default),
                });
            }
        }

        try
        {
            using RegistryKey? winlogon = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon");
            string shell = winlogon?.GetValue("Shell")?.ToString() ?? "explorer.exe";
            string userinit = winlogon?.GetValue("Userinit")?.ToString() ?? "";
            if (!shell.Trim().Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
            {
                list.Add(new Threat
                {
                    Group = "autorun", Kind = "Автозагрузка", Title = "Оболочка Windows (Winlogon\\Shell)", Path = shell, Command = shell,
                    Risk = Risk.Danger, Detail = "вместо explorer.exe указано другое — частый признак заражения",
                });
            }

            string init = userinit.Trim().TrimEnd(',');
            if (init.Length > 0 && !init.EndsWith("userinit.exe", StringComparison.OrdinalIgnoreCase))
            {
                list.Add(new Threat
                {
                    Group = "autorun", Kind = "Автозагрузка", Title = "Winlogon\\Userinit", Path = userinit, Command = userinit,
                    Risk = Risk.Danger, Detail = "к userinit.exe что-то дописано",
                });
            }
        }
        catch { }

        try
        {
            progress?.Report("Планировщик задач…");
            string csv = Shell.Capture("schtasks.exe", "/query /fo CSV /v /nh", 60000, true).output;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in csv.Split('\n'))
            {
                if (ct.IsCancellationRequested)
                {
                    return list;
                }

                List<string> cols = ParseCsv(line.TrimEnd('\r'));
                if (cols.Count < 9)
                {
                    continue;
                }

                string task = cols[1], action = cols[8];
                if (!task.StartsWith('\\') || !seen.Add(task) || action.Length < 3
                    || action.Equals("COM handler", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                bool microsoft = task.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase);
                string file = ResolveCommand(action);
                (Risk risk, string detail, string pub) = Judge(file, action, amsi, "autorun");

                // штатные задачи Microsoft показываем, только если с ними что-то не так
                if (!microsoft || risk >= Risk.Suspicious || (!InWindowsSystem(file) && !InTrustedPlace(file) && File.Exists(file)))
                {
                    list.Add(new Threat
                    {
                        Group = "autorun", Kind = "Задача", Title = task.TrimStart('\\'), Path = file, Command = action,
                        Risk = risk, Detail = detail, Publisher = pub,
                        Autorun = new AutorunRef("task", task, "", RegistryHive.CurrentUser, RegistryView.Default),
                    });
                }
            }
        }
        catch { }

        list.AddRange(ListDisabled());
        return list.OrderByDescending(t => t.Risk).ThenBy(t => t.Title).ToList();
    }

    /// <summary>Строка CSV с кавычками и удвоенными кавычками внутри полей.</summary>
    static List<string> ParseCsv(string line)
    {
        var cols = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = false;
                }
                else
                {
                    sb.Append(c);
                }
            }
            else if (c == '"')
            {
                quoted = true;
            }
            else if (c == ',')
            {
                cols.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }

        cols.Add(sb.ToString());
        return cols;
    }

    // ==================== ФАЙЛЫ ====================

    public static List<Threat> ScanFiles(AmsiScanner amsi, IProgress<(int, int, string)>? progress, CancellationToken ct)
    {
        var roots = new List<(string dir, int depth)>
        {
            (Dirs.Downloads, 2),
            (Dirs.Desktop, 1),
            (Dirs.Temp, 2),
            (Dirs.J(Dirs.Windows, "Temp"), 1),
            (Dirs.Roaming, 1),
            (Dirs.Local, 1),
            (Dirs.ProgramData, 1),
            (Dirs.J(Dirs.User, "AppData", "LocalLow"), 1),
            (Dirs.J(Dirs.SystemDrive, "Users", "Public"), 2),
            (Environment.GetFolderPath(Environment.SpecialFolder.Startup), 0),
        };

        var files = new List<FileInfo>();
        string[] trusted = TrustedRoots();
        foreach ((string dir, int depth) in roots.Distinct())
        {
            Collect(new DirectoryInfo(dir), depth, files, trusted);
        }

        return ScanList(files, amsi, progress, ct, false, null);
    }

    public static List<Threat> ScanList(List<FileInfo> files, AmsiScanner amsi, IProgress<(int, int, string)>? progress, CancellationToken ct) =>
        ScanList(files, amsi, progress, ct, true, null);

    internal static List<Threat> ScanList(List<FileInfo> files, AmsiScanner amsi, IProgress<(int, int, string)>? progress, CancellationToken ct,
        bool alwaysAmsi, ISet<string>? forceSet)
    {
        List<FileInfo> unique = files.DistinctBy(f => f.FullName.ToLowerInvariant()).ToList();
        var found = new ConcurrentBag<Threat>();
        int done = 0;
        long lastReport = 0;
        try
        {
            Parallel.ForEach(unique, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, f =>
            {
                int n = Interlocked.Increment(ref done);
                long now = Environment.TickCount64;
                if (now - Interlocked.Read(ref lastReport) > 100)
                {
                    Interlocked.Exchange(ref lastReport, now);
                    progress?.Report((n, unique.Count, f.FullName));
                }

                if (JudgeFile(f, amsi, ct, alwaysAmsi, forceSet?.Contains(f.FullName) ?? false) is { } threat)
                {
                    found.Add(threat);
                }
            });
        }
        catch (OperationCanceledException) { }

        progress?.Report((Math.Min(done, unique.Count), unique.Count, ""));
        return found.OrderByDescending(t => t.Risk).ToList();
    }

    public static List<Threat> ScanFolder(string root, AmsiScanner amsi, IProgress<(int, int, string)>? progress, CancellationToken ct) =>
        ScanPaths(new[] { root }, amsi, progress, ct);

    /// <summary>Проверка выбранных пользователем файлов и папок: явно указанные файлы проверяются антивирусом всегда.</summary>
    public static List<Threat> ScanPaths(IEnumerable<string> paths, AmsiScanner amsi, IProgress<(int, int, string)>? progress, CancellationToken ct)
    {
        var files = new List<FileInfo>();
        var forced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in paths)
        {
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                files.Add(info);
                forced.Add(info.FullName);
            }
            else if (Directory.Exists(path))
            {
                foreach (FileInfo f in Walk.Files(path, ct))
                {
                    if (IsRiskyName(f.Name) || f.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        files.Add(f);
                    }

                    if (files.Count >= 200000)
                    {
                        break;
                    }
                }
            }
        }

        return ScanList(files, amsi, progress, ct, true, forced);
    }

    public static bool IsRiskyName(string name) =>
        RiskyExt.Contains(Path.GetExtension(name)) && !name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);

    static Threat? JudgeFile(FileInfo f, AmsiScanner amsi, CancellationToken ct, bool alwaysAmsi, bool force)
    {
        string name = f.Name;

        Threat Hit(Risk r, string detail, string pub = "") => new()
        {
            Group = "file", Kind = "Файл", Title = name, Path = f.FullName, Command = f.FullName,
            Risk = r, Detail = detail, Publisher = pub,
        };

        if (f.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            string? hit = amsi.ScanZip(f.FullName, ct);
            return hit is null ? null : Hit(Risk.Danger, L("в архиве обнаружена угроза: {0}", hit));
        }

        Rep rep = Assess(f.FullName, command: "", amsi, context: "file", alwaysAmsi, force);
        Risk risk = rep.Risk;
        return risk is not Risk.Ok ? Hit(risk, rep.Detail(""), rep.Publisher) : null;
    }

    /// <summary>Собирает рискованные файлы до заданной глубины, минуя папки установленных программ.</summary>
    static void Collect(DirectoryInfo dir, int depth, List<FileInfo> acc, string[] trusted)
    {
        if (!dir.Exists || acc.Count > 20000)
        {
            return;
        }

        if (trusted.Length != 0 && Safety.Under(dir.FullName.TrimEnd('\\').ToLowerInvariant(), trusted))
        {
            return;
        }

        try
        {
            foreach (FileSystemInfo entry in dir.EnumerateFileSystemInfos("*", Walk.Shallow))
            {
                if (entry is FileInfo file && (IsRiskyName(file.Name) || file.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)))
                {
                    acc.Add(file);
                    continue;
                }

                if (entry is DirectoryInfo sub && depth > 0)
                {
                    Collect(sub, depth - 1, acc, trusted);
                }
            }
        }
        catch { }
    }

    /// <summary>Файл носит имя системной программы Windows, но лежит вне папки Windows.</summary>
    public static bool IsMasquerade(string path)
    {
        string name = Path.GetFileName(path);
        if (!SystemNames.Contains(name) || InWindows(path))
        {
            return false;
        }

        string lc = path.ToLowerInvariant();
        return !lc.Contains("\\windows defender\\") && !lc.Contains("\\$windows.~") && !lc.Contains("\\windows.old\\");
    }

    static readonly HashSet<string> SystemNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost.exe", "csrss.exe", "lsass.exe", "winlogon.exe", "smss.exe", "services.exe", "wininit.exe",
        "explorer.exe", "dllhost.exe", "rundll32.exe", "taskhostw.exe", "conhost.exe", "spoolsv.exe",
        "lsm.exe", "ctfmon.exe", "sihost.exe", "fontdrvhost.exe", "dwm.exe", "searchindexer.exe",
        "runtimebroker.exe", "regsvr32.exe", "wmiprvse.exe", "audiodg.exe", "taskmgr.exe", "msiexec.exe",
        "userinit.exe", "mshta.exe", "wscript.exe", "cscript.exe", "powershell.exe",
    };

    static readonly HashSet<string> SystemStems = SystemNames.Select(NormalizeName).ToHashSet();

    /// <summary>Имя без .exe, с заменой похожих символов (0→o, 1/i→l) и без цифр в конце.</summary>
    static string NormalizeName(string name)
    {
        string lc = name.ToLowerInvariant();
        if (lc.EndsWith(".exe"))
        {
            lc = lc[..^4];
        }

        var sb = new StringBuilder(lc.Length);
        foreach (char c in lc)
        {
            sb.Append(c switch
            {
                '0' => 'o',
                '1' => 'l',
                'i' => 'l',
                _ => c,
            });
        }

        return Regex.Replace(sb.ToString(), @"\d+$", "");
    }

    /// <summary>Имя отличается от системного одной буквой или подменой похожих символов (scvhost, svch0st).</summary>
    static bool LooksLikeSystem(string name)
    {
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || SystemNames.Contains(name))
        {
            return false;
        }

        string n = NormalizeName(name);
        if (n.Length < 4)
        {
            return false;
        }

        if (SystemStems.Contains(n))
        {
            return true;
        }

        return SystemStems.Any(s => s.Length >= 5 && Math.Abs(s.Length - n.Length) <= 1 && Distance1(s, n));
    }

    /// <summary>Строки отличаются ровно одной правкой: замена, вставка, удаление или перестановка соседних букв.</summary>
    static bool Distance1(string a, string b)
    {
        if (a == b)
        {
            return false;
        }

        if (a.Length == b.Length)
        {
            List<int> diff = Enumerable.Range(0, a.Length).Where(i => a[i] != b[i]).ToList();
            return diff.Count == 1
                   || (diff.Count == 2 && diff[1] == diff[0] + 1 && a[diff[0]] == b[diff[1]] && a[diff[1]] == b[diff[0]]);
        }

        if (a.Length > b.Length)
        {
            (a, b) = (b, a);
        }

        int k = 0;
        while (k < a.Length && a[k] == b[k])
        {
            k++;
        }

        return a.AsSpan(k).SequenceEqual(b.AsSpan(k + 1));
    }

    // ==================== ПРОЦЕССЫ ====================

    /// <summary>Программы, которые открывают документы и страницы, — их потомки проверяются строже.</summary>
    static readonly HashSet<string> DocHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "winword.exe", "excel.exe", "powerpnt.exe", "outlook.exe", "msaccess.exe", "mspub.exe", "onenote.exe",
        "visio.exe", "eqnedt32.exe", "wordpad.exe", "acrord32.exe", "acrobat.exe", "foxitreader.exe",
        "foxitpdfreader.exe", "foxitphantompdf.exe", "sumatrapdf.exe", "wps.exe", "et.exe", "wpp.exe", "hwp.exe",
        "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "browser.exe", "brave.exe", "iexplore.exe", "vivaldi.exe",
    };

    /// <summary>Интерпретаторы и системные утилиты, которые документ запускать не должен.</summary>
    static readonly HashSet<string> Interpreters = new(StringComparer.OrdinalIgnoreCase)
    {
        "powershell.exe", "pwsh.exe", "cmd.exe", "wscript.exe", "cscript.exe", "mshta.exe", "rundll32.exe",
        "regsvr32.exe", "certutil.exe", "bitsadmin.exe", "msbuild.exe", "installutil.exe", "wmic.exe",
        "schtasks.exe", "msiexec.exe",
    };

    /// <summary>Системные программы, которые лишь запускают другой файл, — проверяется тот файл.</summary>
    static readonly HashSet<string> ScriptHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "rundll32.exe", "regsvr32.exe", "wscript.exe", "cscript.exe", "mshta.exe", "cmd.exe",
        "conhost.exe", "powershell.exe", "pwsh.exe", "pcalua.exe", "forfiles.exe",
    };

    /// <summary>Браузер обычно запускает только свои вкладки, сетевых помощников и средства печати.
    /// Порождать PowerShell/certutil он не должен — это путь эксплойта.</summary>
    static readonly HashSet<string> BrowserBadChildren = new(StringComparer.OrdinalIgnoreCase)
        { "powershell.exe", "pwsh.exe", "mshta.exe", "wscript.exe", "cscript.exe", "regsvr32.exe",
          "certutil.exe", "bitsadmin.exe", "msbuild.exe", "installutil.exe" };

    /// <summary>Устойчиво нагружающие процессор программы, которым это штатно (компиляторы, кодирование видео, архиваторы).</summary>
    static readonly HashSet<string> CpuHeavyOk = new(StringComparer.OrdinalIgnoreCase)
    {
        "blender.exe", "ffmpeg.exe", "handbrake.exe", "handbrakecli.exe", "obs64.exe", "devenv.exe",
        "msbuild.exe", "dotnet.exe", "java.exe", "javaw.exe", "node.exe", "python.exe", "pythonw.exe",
        "cl.exe", "link.exe", "rustc.exe", "cargo.exe", "go.exe", "gcc.exe", "clang.exe", "7z.exe",
        "7zg.exe", "winrar.exe", "vmmem", "vmmem.exe", "qemu-system-x86_64.exe", "vboxheadless.exe",
        "ollama.exe", "lm studio.exe",
    };

    /// <summary>Программы, перехват запуска которых блокирует средства защиты или вход в систему.</summary>
    static readonly HashSet<string> CriticalExe = new(StringComparer.OrdinalIgnoreCase)
    {
        "taskmgr.exe", "regedit.exe", "msconfig.exe", "cmd.exe", "mmc.exe", "msmpeng.exe", "mrt.exe",
        "procexp.exe", "procexp64.exe", "autoruns.exe", "rstrui.exe", "sethc.exe", "utilman.exe",
        "osk.exe", "magnify.exe", "narrator.exe", "displayswitch.exe", "explorer.exe", "chrome.exe",
        "msedge.exe", "firefox.exe", "browser.exe", "opera.exe", "powershell.exe", "securityhealthsystray.exe",
        "windowsdefender.exe", "smartscreen.exe", "perfmon.exe", "resmon.exe",
    };

    static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe", "msedge.exe", "firefox.exe", "browser.exe", "opera.exe", "brave.exe", "iexplore.exe", "vivaldi.exe",
    };

    public static List<Threat> Processes(AmsiScanner amsi, IProgress<string>? progress, CancellationToken ct)
    {
        List<(int pid, int parent, string name)> snapshot = Native.ProcessSnapshot();
        var names = new Dictionary<int, string>();
        foreach ((int pid, _, string name) in snapshot)
        {
            names[pid] = name;
        }

        var started = new Dictionary<int, long>();
        var procs = new List<(int pid, int parent, string name, string path, string cmd)>();
        Dictionary<string, string>? devices = null;
        foreach ((int pid, int parent, string name) in snapshot)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            if (pid <= 4)
            {
                continue;
            }

            (string? path, string? cmd, long created) = Native.ProcessDetails(pid);
            started[pid] = created;
            if (string.IsNullOrEmpty(path))
            {
                path = Native.ProcessImageName(pid, devices ??= Native.DeviceMap());
            }

            if (!string.IsNullOrEmpty(path))
            {
                procs.Add((pid, parent, name, path, cmd ?? ""));
            }
        }

        var online = new HashSet<int>();
        try
        {
            foreach (Conn c in NetMonitor.Connections())
            {
                if (c.Active && NetMonitor.IsPublic(c.Remote))
                {
                    online.Add(c.Pid);
                }
            }
        }
        catch { }

        long nowFt = DateTime.Now.ToFileTime();
        var byPath = new Dictionary<string, Threat>(StringComparer.OrdinalIgnoreCase);
        foreach ((int pid, int parentPid, string name, string path, string cmd) in procs)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            string title = Path.GetFileNameWithoutExtension(name.Length > 0 ? name : path);
            progress?.Report("Процессы: " + title);

            // Родитель засчитывается, только если он запущен не позже потомка — иначе его PID уже занят другим
            string parent = "";
            if (names.TryGetValue(parentPid, out string? parentName) && started.TryGetValue(parentPid, out long parentStart)
                && started.TryGetValue(pid, out long ownStart) && (parentStart == 0 || ownStart == 0 || parentStart <= ownStart))
            {
                parent = parentName;
            }

            string exe = Path.GetFileName(path);
            var own = new Rep();
            bool fromBrowser = Browsers.Contains(parent);
            if (parent.Length > 0 && DocHosts.Contains(parent)
                && (fromBrowser ? BrowserBadChildren : Interpreters).Contains(exe)
                && !Regex.IsMatch(cmd, @"chrome-extension://|moz-extension://|--parent-window|shell32\.dll,\s*OpenAs_RunDLL", RegexOptions.IgnoreCase))
            {
                own.B(4, L("запущен программой {0} — так срабатывают вредоносные документы и эксплойты", parent));
            }

            if (exe.Equals("svchost.exe", StringComparison.OrdinalIgnoreCase) && parent.Length > 0
                && !parent.Equals("services.exe", StringComparison.OrdinalIgnoreCase) && !parent.Equals("svchost.exe", StringComparison.OrdinalIgnoreCase))
            {
                own.B(4, L("svchost запущен программой {0}, а не службами Windows", parent));
            }

            Risk risk;
            string detail, publisher;
            if (InWindowsSystem(path) && !IsMasquerade(path))
            {
                if (SuspiciousCommand(cmd) is { } hidden)
                {
                    own.B(4, hidden);
                }

                if (LolBin(cmd) is { } lol)
                {
                    own.B(4, lol);
                }

                if (Obfuscated(cmd) is { } obf)
                {
                    own.B(4, obf);
                }

                if (HiddenPs(cmd) is { } hp)
                {
                    own.B(hp.pts, hp.why);
                }

                publisher = "Microsoft Windows";

                // системная программа сама по себе чиста — проверяем файл, который она запускает
                string target = cmd.Length > 0 && ScriptHosts.Contains(exe) ? ResolveCommand(cmd) : path;
                if (!target.Equals(path, StringComparison.OrdinalIgnoreCase) && File.Exists(target) && !InWindowsSystem(target))
                {
                    Rep inner = Assess(target, "", amsi, "process", false);
                    own.Behavior += inner.Behavior;
                    own.FilePts += inner.FilePts;
                    own.Trust += inner.Trust;
                    own.Danger |= inner.Danger;
                    own.Signals += inner.Signals;
                    own.Strong += inner.Strong;
                    own.Why.AddRange(inner.Why);
                    if (own.Good.Length == 0)
                    {
                        own.Good = inner.Good;
                    }

                    if (inner.Publisher.Length > 0)
                    {
                        publisher = inner.Publisher;
                    }
                }

                risk = own.Risk;
                detail = own.Detail("компонент Windows");
            }
            else
            {
                Rep rep = Assess(path, cmd, amsi, "process", false);
                foreach (string why in own.Why)
                {
                    rep.Why.Insert(0, why);
                    rep.Signals++;
                    rep.Strong++;
                }

                rep.Behavior += own.Behavior;
                CpuLoad(rep, pid, path, nowFt, online.Contains(pid));
                risk = rep.Risk;
                detail = rep.Detail("без цифровой подписи, но признаков угрозы нет");
                publisher = rep.Publisher;
            }

            var threat = new Threat
            {
                Group = "process", Kind = "Процесс", Title = $"{title}  (PID {pid})", Path = path,
                Command = cmd.Length > 0 ? cmd : path, Risk = risk, Detail = detail, Publisher = publisher, Pid = pid,
            };
            if (!byPath.TryGetValue(path, out Threat? prev) || threat.Risk > prev.Risk)
            {
                byPath[path] = threat;
            }
        }

        return byPath.Values.OrderByDescending(t => t.Risk).ThenBy(t => t.Title).ToList();
    }

    /// <summary>Постоянная нагрузка на процессор за всё время жизни процесса — признак скрытого майнера.</summary>
    static void CpuLoad(Rep rep, int pid, string path, long nowFt, bool online)
    {
        if (Native.ProcessCpuTimes(pid) is not { } times || times.created <= 0)
        {
            return;
        }

        (long kernel, long user, long created) = times;
        double alive = nowFt - created;

        // процессу меньше 10 минут — судить о нагрузке рано
        if (alive < 6e9)
        {
            return;
        }

        double load = (kernel + user) / alive / Math.Max(1, Environment.ProcessorCount);
        if (load <= 0.4 || CpuHeavyOk.Contains(Path.GetFileName(path)))
        {
            return;
        }

        SignatureInfo sig = Native.VerifySignature(path);
        if (sig.IsValid && IsKnownPublisher(sig.Signer))
        {
            return;
        }

        if (sig.IsValid && InTrustedPlace(path))
        {
            return;
        }

        if (!sig.IsValid && (InTrustedPlace(path) || NetMonitor.InGameDir(path)) && !InTempLike(path))
        {
            rep.F(1, L("постоянно нагружает процессор ({0:0}%)", load * 100));
            return;
        }

        rep.B(3, L("постоянно нагружает процессор ({0:0}%) — так работают скрытые майнеры", load * 100));
        if (online)
        {
            rep.B(2, "");
        }
    }

    /// <summary>Завершает все процессы с этим путём; сбой на самом указанном PID пробрасывается.</summary>
    public static int KillProcess(int pid, string expectedPath)
    {
        int killed = 0;
        foreach (Process p in Process.GetProcesses())
        {
            using (p)
            {
                if (p.Id <= 4 || !string.Equals(Native.ProcessPath(p.Id), expectedPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    p.Kill(false);
                    p.WaitForExit(5000);
                    killed++;
                }
                catch when (p.Id != pid)
                {
                }
            }
        }

        if (killed == 0)
        {
            throw new InvalidOperationException("Процесс уже завершён или PID занят другой программой.");
        }

        return killed;
    }

    // ==================== СЛУЖБЫ ====================

    public static List<Threat> Services(AmsiScanner amsi, IProgress<string>? progress, CancellationToken ct)
    {
        var list = new List<Threat>();
        using RegistryKey? root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (root is null)
        {
            return list;
        }

        foreach (string name in root.GetSubKeyNames())
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                using RegistryKey? key = root.OpenSubKey(name);
                if (key is null)
                {
                    continue;
                }

                int type = key.GetValue("Type") is int t ? t : 0;
                int start = key.GetValue("Start") is int s ? s : 4;

                // только службы-процессы (не драйверы), запускаемые автоматически
                if ((type & 0x30) == 0 || start > 2)
                {
                    continue;
                }

                string? image = key.GetValue("ImagePath")?.ToString();
                if (string.IsNullOrWhiteSpace(image))
                {
                    continue;
                }

                image = Environment.ExpandEnvironmentVariables(image.Trim());
                if (image.StartsWith("\\??\\"))
                {
                    image = image[4..];
                }

                if (image.StartsWith("system32\\", StringComparison.OrdinalIgnoreCase))
                {
                    image = Path.Combine(Dirs.Windows, image);
                }

                string file = ResolveCommand(image);

                // у служб внутри svchost настоящий код лежит в ServiceDll
                if (Path.GetFileName(file).Equals("svchost.exe", StringComparison.OrdinalIgnoreCase))
                {
                    using RegistryKey? parameters = key.OpenSubKey("Parameters");
                    string? dll = (parameters?.GetValue("ServiceDll") ?? key.GetValue("ServiceDll"))?.ToString();
                    if (!string.IsNullOrWhiteSpace(dll))
                    {
                        dll = Environment.ExpandEnvironmentVariables(dll.Trim().Trim('"'));
                        if (!InWindowsSystem(dll))
                        {
                            file = dll;
                        }
                    }
                }

                if (InWindowsSystem(file) && !IsMasquerade(file))
                {
                    continue;
                }

                progress?.Report("Службы: " + name);
                (Risk risk, string detail, string pub) = Judge(file, image, amsi, "service");
                string? display = key.GetValue("DisplayName")?.ToString();
                if (string.IsNullOrEmpty(display) || display.StartsWith('@'))
                {
                    display = name;
                }

                list.Add(new Threat
                {
                    Group = "autorun", Kind = "Служба", Title = display, Path = file, Command = image,
                    Risk = risk, Detail = detail, Publisher = pub,
                    Autorun = new AutorunRef("service", name, "", RegistryHive.CurrentUser, RegistryView.Default),
                });
            }
            catch { }
        }

        return list;
    }

    internal static Threat SystemThreat(Risk r, string kind, string title, string detail, string path = "", string cmd = "") => new()
    { Group = "system", Kind = kind, Title = title, Detail = detail, Path = path, Command = cmd, Risk = r };

    // ==================== СИСТЕМНЫЕ ПРОВЕРКИ ====================

    public static List<Threat> SystemChecks(IProgress<string>? progress)
    {
        var list = new List<Threat>();
        progress?.Report("Перехваты запуска программ…");
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using RegistryKey? ifeo = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options");
                if (ifeo is null)
                {
                    continue;
                }

                foreach (string exe in ifeo.GetSubKeyNames())
                {
                    using RegistryKey? key = ifeo.OpenSubKey(exe);
                    string? debugger = key?.GetValue("Debugger")?.ToString();
                    if (string.IsNullOrWhiteSpace(debugger) || debugger.Contains("vsjitdebugger", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string file = ResolveCommand(debugger);

                    // программы, доступные на экране входа, — классическое место для бэкдора
                    bool logon = exe.ToLowerInvariant() is "sethc.exe" or "utilman.exe" or "osk.exe" or "magnify.exe" or "narrator.exe" or "displayswitch.exe";
                    if (!logon && File.Exists(file) && Native.HasValidSignature(file) && !InOddPlace(file))
                    {
                        list.Add(SystemThreat(Risk.Info, "Перехват", exe, $"{exe} заменён программой {Path.GetFileName(file)} ({Signer(file)})", file, debugger));
                        continue;
                    }

                    bool critical = logon || CriticalExe.Contains(exe);
                    list.Add(SystemThreat(critical ? Risk.Danger : Risk.Suspicious, "Перехват", exe,
                        logon ? $"вместо {exe} на экране входа запускается {Path.GetFileName(file)} — классический бэкдор"
                        : critical ? "вместо " + exe + " запускается другая программа — так блокируют антивирусы и диспетчер задач"
                        : "при запуске " + exe + " вместо него стартует другая программа",
                        file, debugger));
                }
            }
            catch { }
        }

        try
        {
            using RegistryKey? windows = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows");
            string? dlls = windows?.GetValue("AppInit_DLLs")?.ToString();
            if (!string.IsNullOrWhiteSpace(dlls) && windows?.GetValue("LoadAppInit_DLLs") is 1)
            {
                list.Add(SystemThreat(Risk.Suspicious, "Перехват", "AppInit_DLLs", "библиотеки внедряются во все программы", dlls.Split(',', ' ')[0], dlls));
            }
        }
        catch { }

        progress?.Report("Настройки Защитника…");
        try
        {
            using RegistryKey? policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows Defender");
            if (policy?.GetValue("DisableAntiSpyware") is 1)
            {
                list.Add(SystemThreat(Risk.Danger, "Защитник", "DisableAntiSpyware", "Защитник отключён через групповую политику"));
            }

            using RegistryKey? realtime = policy?.OpenSubKey("Real-Time Protection");
            if (realtime?.GetValue("DisableRealtimeMonitoring") is 1)
            {
                list.Add(SystemThreat(Risk.Danger, "Защитник", "DisableRealtimeMonitoring", "защита в реальном времени отключена политикой"));
            }
        }
        catch { }

        try
        {
            string[] broad = new[] { Dirs.Temp, Dirs.Local, Dirs.Roaming, Dirs.Downloads, Dirs.Desktop, Dirs.J(Dirs.SystemDrive, "Users"), Dirs.ProgramData }
                .Select(x => x.TrimEnd('\\').ToLowerInvariant()).ToArray();
            using RegistryKey? exclusions = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Exclusions");
            foreach (string kind in new[] { "Paths", "Processes", "Extensions" })
            {
                using RegistryKey? key = exclusions?.OpenSubKey(kind);
                if (key is null)
                {
                    continue;
                }

                foreach (string value in key.GetValueNames())
                {
                    string low = value.TrimEnd('\\').ToLowerInvariant();
                    bool wide = (kind != "Extensions" && low.Length <= 3) || broad.Any(r => low == r || r.StartsWith(low + "\\"))
                                || (kind == "Extensions" && low.TrimStart('.') is "exe" or "dll" or "ps1" or "bat" or "cmd" or "vbs" or "scr" or "js");
                    wide = wide || Safety.Under(low, new[] { Dirs.Temp.ToLowerInvariant() });
                    list.Add(SystemThreat(wide ? Risk.Suspicious : Risk.Info, "Защитник", value,
                        wide ? "широкое исключение Защитника — вредоносы добавляют такие, чтобы их не нашли" : "исключение Защитника",
                        value, kind));
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            list.Add(SystemThreat(Risk.Info, "Защитник", "Исключения", "список исключений виден только с правами администратора"));
        }
        catch { }

        progress?.Report("Прокси и ярлыки браузеров…");
        try
        {
            using RegistryKey? inet = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            string? pac = inet?.GetValue("AutoConfigURL")?.ToString();
            if (!string.IsNullOrWhiteSpace(pac))
            {
                list.Add(SystemThreat(Risk.Suspicious, "Прокси", "Скрипт автонастройки", "трафик настраивается скриптом " + pac + " — проверьте, вы ли это включали", "", pac));
            }

            if (inet?.GetValue("ProxyEnable") is 1)
            {
                string server = inet.GetValue("ProxyServer")?.ToString() ?? "";
                list.Add(SystemThreat(Risk.Info, "Прокси", "Прокси-сервер", "включён прокси " + server, "", server));
            }
        }
        catch { }

        foreach (string lnk in BrowserShortcutCandidates())
        {
            (string? target, string? args) = Programs.Lnk(lnk);
            if (target is null)
            {
                continue;
            }

            bool browser = Browsers.Contains(Path.GetFileName(target));
            if (browser && args is not null && Regex.IsMatch(args, @"(https?://|www\.|\.(com|ru|net|org|info|xyz|top)\b)", RegexOptions.IgnoreCase))
            {
                list.Add(new Threat
                {
                    Group = "system", Kind = "Ярлык", Title = Path.GetFileName(lnk), Path = lnk, Command = target + " " + args,
                    Risk = Risk.Danger, Detail = "к ярлыку браузера дописан адрес: " + args.Trim(),
                });
            }
            else if (!browser && Regex.IsMatch(Path.GetFileNameWithoutExtension(lnk), "chrome|edge|firefox|яндекс|yandex|opera|браузер", RegexOptions.IgnoreCase)
                     && InOddPlace(target))
            {
                list.Add(new Threat
                {
                    Group = "system", Kind = "Ярлык", Title = Path.GetFileName(lnk), Path = lnk, Command = target,
                    Risk = Risk.Suspicious, Detail = "ярлык с названием браузера ведёт на " + target,
                });
            }
        }

        return list;
    }

    static IEnumerable<string> BrowserShortcutCandidates()
    {
        string[] dirs =
        {
            Dirs.Desktop,
            Dirs.J(Dirs.SystemDrive, "Users", "Public", "Desktop"),
            Dirs.J(Dirs.Roaming, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar"),
            Dirs.J(Dirs.Roaming, "Microsoft", "Windows", "Start Menu", "Programs"),
            Dirs.J(Dirs.ProgramData, "Microsoft", "Windows", "Start Menu", "Programs"),
        };

        foreach (string dir in dirs)
        {
            if (!Directory.Exists(dir))
            {
                continue;
            }

            List<string> files;
            try
            {
                files = Directory.EnumerateFiles(dir, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 3 }).ToList();
            }
            catch
            {
                continue;
            }

            foreach (string f in files)
            {
                yield return f;
            }
        }
    }

    public static string? Sha256(string path)
    {
        try
        {
            using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Домены, подмена которых в hosts ворует пароли или ломает обновления, антивирусы и банки.</summary>
    static readonly string[] Watched = new[]
    {
        "google.com", "google.ru", "gmail.com", "microsoft.com", "windowsupdate.com", "windows.com", "live.com",
        "office.com", "microsoftonline.com", "yandex.ru", "ya.ru", "vk.com", "mail.ru", "steampowered.com",
        "steamcommunity.com", "discord.com", "discordapp.com", "telegram.org", "t.me", "kaspersky.com",
        "kaspersky.ru", "drweb.com", "drweb.ru", "eset.com", "avast.com", "malwarebytes.com", "virustotal.com",
        "github.com", "sberbank.ru", "tinkoff.ru", "tbank.ru", "gosuslugi.ru", "paypal.com", "apple.com",
        "icloud.com", "facebook.com", "instagram.com", "youtube.com",
    };

    public static List<Threat> CheckHosts()
    {
        var list = new List<Threat>();
        string path = Dirs.J(Dirs.Windows, "System32", "drivers", "etc", "hosts");
        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch
        {
            return list;
        }

        foreach (string raw in lines)
        {
            string line = raw.Split('#')[0].Trim();
            if (line.Length == 0)
            {
                continue;
            }

            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                continue;
            }

            string ip = parts[0];
            foreach (string entry in parts.Skip(1))
            {
                string host = entry.ToLowerInvariant();
                if (host is "localhost" or "localhost.localdomain" or "broadcasthost")
                {
                    continue;
                }

                bool watched = Watched.Any(d => host == d || host.EndsWith("." + d, StringComparison.Ordinal));
                bool blocked = ip is "0.0.0.0" or "127.0.0.1" or "::1" or "::";
                Risk risk = watched && !blocked ? Risk.Danger : watched ? Risk.Suspicious : blocked ? Risk.Ok : Risk.Info;
                string detail = watched && !blocked ? $"адрес {host} подменён на {ip} — так воруют пароли"
                    : watched ? "доступ к " + host + " заблокирован (антивирусы, обновления или банки могут не работать)"
                    : blocked ? host + " заблокирован (так обычно режут рекламу)"
                    : host + " → " + ip;
                list.Add(new Threat { Group = "hosts", Kind = "hosts", Title = host, Path = path, Command = line, Risk = risk, Detail = detail });
            }
        }

        return list;
    }

    // ==================== карантин отключений ====================

    /// <summary>Отключает автозапуск: значение реестра сохраняется для восстановления, файл из папки автозагрузки уходит в карантин.</summary>
    public static void DisableAutorun(AutorunRef autorun, string command)
    {
        Directory.CreateDirectory(Dirs.AppData);
        File.AppendAllText(Path.Combine(Dirs.AppData, "autoruns-backup.txt"),
            $"{DateTime.Now:yyyy-MM-dd HH:mm}\t{autorun.Kind}\t{autorun.Location}\t{autorun.ValueName}\t{command}{Environment.NewLine}");

        if (autorun.Kind == "reg")
        {
            string sub = autorun.Location[(autorun.Location.IndexOf('\\') + 1)..];
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(autorun.Hive, autorun.View);
            using RegistryKey key = baseKey.OpenSubKey(sub, true)
                                    ?? throw new UnauthorizedAccessException("Нет доступа к разделу реестра. Запустите Метлу от администратора.");
            object? value = key.GetValue(autorun.ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value is not null)
            {
                using RegistryKey store = Registry.CurrentUser.CreateSubKey(DisabledStore + "\\" + Guid.NewGuid().ToString("N"));
                store.SetValue("Hive", (int)autorun.Hive);
                store.SetValue("View", (int)autorun.View);
                store.SetValue("Key", sub);
                store.SetValue("Name", autorun.ValueName);
                store.SetValue("Kind", (int)key.GetValueKind(autorun.ValueName));
                store.SetValue("Value", value.ToString() ?? "");
                store.SetValue("When", DateTime.Now.ToString("o"));
            }

            key.DeleteValue(autorun.ValueName, false);
            return;
        }

        if (autorun.Kind == "file")
        {
            Quarantine.Put(autorun.Location, "отключённый автозапуск", true);
            return;
        }

        throw new NotSupportedException("Задачи планировщика отключайте в «Планировщике заданий».");
    }

    public static List<Threat> ListDisabled()
    {
        var list = new List<Threat>();
        try
        {
            using RegistryKey? store = Registry.CurrentUser.OpenSubKey(DisabledStore);
            if (store is null)
            {
                return list;
            }

            foreach (string id in store.GetSubKeyNames())
            {
                using RegistryKey? key = store.OpenSubKey(id);
                if (key is null)
                {
                    continue;
                }

                string name = key.GetValue("Name")?.ToString() ?? "";
                string value = key.GetValue("Value")?.ToString() ?? "";
                DateTime.TryParse(key.GetValue("When")?.ToString(), out DateTime when);
                list.Add(new Threat
                {
                    Group = "autorun", Kind = "Отключено", Title = name, Path = ResolveCommand(value), Command = value,
                    Risk = Risk.Info, Detail = "отключено Метлой " + Fmt.Date(when) + " — можно включить обратно",
                    Autorun = new AutorunRef("disabled", id, name, RegistryHive.CurrentUser, RegistryView.Default),
                });
            }
        }
        catch { }

        return list;
    }

    public static void EnableAutorun(AutorunRef autorun)
    {
        using RegistryKey saved = Registry.CurrentUser.OpenSubKey(DisabledStore + "\\" + autorun.Location)
                                  ?? throw new InvalidOperationException("Запись не найдена");
        var hive = (RegistryHive)(int)saved.GetValue("Hive", (int)RegistryHive.CurrentUser)!;
        var view = (RegistryView)(int)saved.GetValue("View", 0)!;
        string key = saved.GetValue("Key")?.ToString() ?? throw new InvalidOperationException("Повреждённая запись");
        string name = saved.GetValue("Name")?.ToString() ?? "";
        var kind = (RegistryValueKind)(int)saved.GetValue("Kind", 1)!;
        string value = saved.GetValue("Value")?.ToString() ?? "";

        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
        using (RegistryKey target = baseKey.CreateSubKey(key, true)
                                    ?? throw new UnauthorizedAccessException("Нет доступа к разделу реестра. Запустите Метлу от администратора."))
        {
            target.SetValue(name, value, kind == RegistryValueKind.ExpandString ? RegistryValueKind.ExpandString : RegistryValueKind.String);
        }

        Registry.CurrentUser.DeleteSubKeyTree(DisabledStore + "\\" + autorun.Location, false);
    }

    // ==================== ЗАЩИТНИК ====================

    public static DefenderStatus Defender()
    {
        var status = new DefenderStatus();
        try
        {
            (int code, string output) = Shell.Capture("powershell.exe",
                "-NoProfile -Command \"Get-MpComputerStatus | Select-Object AntivirusEnabled,RealTimeProtectionEnabled,AntivirusSignatureLastUpdated,QuickScanEndTime,FullScanEndTime | ConvertTo-Json -Compress\"",
                30000, false);
            if (code != 0 || !output.TrimStart().StartsWith('{'))
            {
                status.Error = "Защитник не ответил";
                return status;
            }

            using JsonDocument doc = JsonDocument.Parse(output);
            JsonElement root = doc.RootElement;
            status.Ok = root.TryGetProperty("AntivirusEnabled", out JsonElement av) && av.ValueKind == JsonValueKind.True;
            status.RealTime = root.TryGetProperty("RealTimeProtectionEnabled", out JsonElement rt) && rt.ValueKind == JsonValueKind.True;
            status.Signatures = PsDate(root, "AntivirusSignatureLastUpdated");
            status.LastQuick = PsDate(root, "QuickScanEndTime");
            status.LastFull = PsDate(root, "FullScanEndTime");
        }
        catch (Exception e)
        {
            status.Error = e.Message;
        }

        return status;
    }

    /// <summary>Дата из JSON PowerShell: либо «/Date(мс)/», либо обычная строка.</summary>
    static DateTime? PsDate(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement v) || v.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string s = v.GetString() ?? "";
        Match m = Regex.Match(s, @"/Date\((\d+)\)/");
        if (m.Success)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(m.Groups[1].Value)).LocalDateTime;
        }

        return DateTime.TryParse(s, out DateTime d) ? d : null;
    }

    public static string DefenderPath => Dirs.J(Dirs.ProgramFiles, "Windows Defender", "MpCmdRun.exe");

    /// <summary>Запускает проверку Защитником; при отмене процесс проверки завершается.</summary>
    public static async Task<(int, string)> RunDefenderScan(int type, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(DefenderPath, $"-Scan -ScanType {type}")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using Process p = Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить Защитник");
        using CancellationTokenRegistration reg = ct.Register(() =>
        {
            try
            {
                p.Kill(true);
            }
            catch { }
        });

        string output = await p.StandardOutput.ReadToEndAsync();
        output += await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, output);
    }
}
