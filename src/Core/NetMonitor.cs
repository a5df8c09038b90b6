/*
 * Builds a per-program picture of network use and rates the risk of each program. Build is the
 * hub. It merges per-app traffic totals from History (Windows usage statistics), live TCP/UDP rows
 * that Connections reads by fixed offsets from IP Helper tables, optional per-process rates and
 * the firewall block list from BlockedPaths into NetRow objects, and Judge then scores each row.
 * Rows are keyed by a normalized lowercase path, a store app id or a process name, so several
 * processes and versioned copies of one program add up in one row. The device-path map and the
 * signature and display-name caches are static and shared across calls. Scan runs the whole pass
 * and turns rows at Info or above into threats.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Metla.Core;

/// <summary>Сеть по процессам: кто ходит в интернет, какие порты держит слушающими, куда подключается,
/// сколько трафика израсходовал — и оценка риска по этому.</summary>
public static class NetMonitor
{
    // ---------------------------------------------------------------- оценка по объёму -----------
    private const long HeavyUpload = 500L << 20;   // 500 МБ исходящего в сутки
    /// <summary>
    /// Both limits are in bytes: 500 MiB is 524,288,000 and 2 GiB is 2,147,483,648. Judge compares
    /// them with the per-day average or with today's total, whichever is larger.
    /// </summary>
    private const long HeavyDownload = 2L << 30;   // 2 ГБ входящего
    // ---------------------------------------------------------------- пути \Device → DOS ----------
    // Статистика Windows отдаёт имена вида «\device\harddiskvolume4\…»; их переводим в обычный DOS-путь.
    private static Dictionary<string, string>? _devMap;
    /// <summary>
    /// Environment.TickCount64 value, in milliseconds, from when _devMap was last built;
    /// DeviceMapCached rebuilds the map once 60,000 ms have passed.
    /// </summary>
    private static long _devMapAt;

    // ------------------------------------------------------------ брандмауэр: правило Metla ------
    public const string RulePrefix = "Metla: ";

    // ---------------------------------------------------------------- таблицы соединений ----------
    private const int AF_INET = 2, AF_INET6 = 23;

    /// <summary>
    /// Filled through Table. Table class 5 asks for owner-PID rows in every TCP state, and that
    /// choice fixes the row layout Connections reads.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, int reserved);

    /// <summary>
    /// Table asks for class 1, whose rows carry the owning PID after the local address and port, as
    /// Connections reads them.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool order, int af, int tableClass, int reserved);

    /// <summary>
    /// The fraction is dropped before formatting, so 1023.9 bytes per second is shown as 1023.
    /// </summary>
    public static string Speed(double bytesPerSec) => Fmt.Size((long)bytesPerSec) + Loc.T("/с");

    /// <summary>Известные программы по имени файла → категория.</summary>
    static Dictionary<string, string> BuildKnown() => new(StringComparer.OrdinalIgnoreCase)
    {
        // браузеры
        ["chrome"]="browser",["msedge"]="browser",["firefox"]="browser",["opera"]="browser",["opera_gx"]="browser",
        ["brave"]="browser",["vivaldi"]="browser",["browser"]="browser",["yandex"]="browser",["iexplore"]="browser",["msedgewebview2"]="browser",
        ["waterfox"]="browser",["librewolf"]="browser",["thorium"]="browser",["chromium"]="browser",["arc"]="browser",
        ["floorp"]="browser",["palemoon"]="browser",["seamonkey"]="browser",["maxthon"]="browser",["ucbrowser"]="browser",["tor"]="browser",
        // лаунчеры/игры
        ["steam"]="game",["steamwebhelper"]="game",["steamservice"]="game",
        ["epicgameslauncher"]="game",["epicwebhelper"]="game",
        ["battle.net"]="game",["blizzard"]="game",
        ["origin"]="game",["eadesktop"]="game",["eabackgroundservice"]="game",
        ["upc"]="game",["ubisoftconnect"]="game",["uplaywebcore"]="game",
        ["goggalaxy"]="game",["galaxyclient"]="game",
        ["riotclientservices"]="game",["riotclientux"]="game",["leagueclient"]="game",
        ["wargaminggamecenter"]="game",["wgc"]="game",["lgc"]="game",
        ["xboxapp"]="game",["gamingservices"]="game",["xboxpcapp"]="game",
        ["rockstarservice"]="game",["socialclubhelper"]="game",
        ["playnite"]="game",["itch"]="game",["gamecenter"]="game",
        ["vkplay"]="game",
        ["minecraft"]="game",["minecraftlauncher"]="game",["javaw"]="game",
        ["prismlauncher"]="game",["tlauncher"]="game",
        ["roblox"]="game",["robloxplayerbeta"]="game",
        ["overwolf"]="game",
        // обновления
        ["googleupdate"]="update",["microsoftedgeupdate"]="update",["onedrivesetup"]="update",
        ["backgrounddownload"]="update",["wuauclt"]="update",["usoclient"]="update",
        ["mousocoreworker"]="update",["msiexec"]="update",["bitsadmin"]="update",["officeclicktorun"]="update",
        ["nvcontainer"]="update",["nvdisplay.container"]="update",
        ["adobearm"]="update",["armsvc"]="update",["acrotray"]="update",
        // облака
        ["onedrive"]="cloud",["dropbox"]="cloud",["googledrivefs"]="cloud",
        ["yandexdisk"]="cloud",["yandexdisk2"]="cloud",["yandexdisksetup"]="cloud",
        ["megasync"]="cloud",["icloud"]="cloud",["icloudservices"]="cloud",["icloudphotos"]="cloud",
        ["nextcloud"]="cloud",["owncloud"]="cloud",["syncthing"]="cloud",["pcloud"]="cloud",
        ["boxsync"]="cloud",["resilio-sync"]="cloud",["cloudflared"]="cloud",
        // мессенджеры/связь
        ["discord"]="media",["telegram"]="media",["whatsapp"]="media",["viber"]="media",
        ["skype"]="media",["teams"]="media",["ms-teams"]="media",["zoom"]="media",
        ["slack"]="media",["signal"]="media",
        // видео/аудио/удалённый доступ
        ["obs64"]="media",["obs32"]="media",["obs"]="media",["spotify"]="media",
        ["vlc"]="media",["mpc-hc"]="media",["mpc-hc64"]="media",["potplayer"]="media",
        ["potplayermini64"]="media",["streamlabs"]="media",["twitch"]="media",
        ["aimp"]="media",["itunes"]="media",["deezer"]="media",["yandexmusic"]="media",
        ["kinopoisk"]="media",["netflix"]="media",
        ["anydesk"]="media",["teamviewer"]="media",["rustdesk"]="media",["parsec"]="media",
        ["moonlight"]="media",["sunshine"]="media",
        ["claude"]="media",["chatgpt"]="media",
        // разраб/VM
        ["git"]="dev",["git-remote-https"]="dev",["curl"]="dev",["wget"]="dev",
        ["python"]="dev",["pythonw"]="dev",["node"]="dev",["java"]="dev",
        ["code"]="dev",["devenv"]="dev",["dotnet"]="dev",["nuget"]="dev",["npm"]="dev",
        ["docker"]="dev",["com.docker.backend"]="dev",["wsl"]="dev",["wslhost"]="dev",["vmmem"]="dev",["vmmemws"]="dev",["pip"]="dev",["conda"]="dev",
        ["idea64"]="dev",["rider64"]="dev",["pycharm64"]="dev",["studio64"]="dev",
        ["gradle"]="dev",["msbuild"]="dev",["vs_installer"]="dev",["vs_installershell"]="dev",
        ["githubdesktop"]="dev",
        // торренты
        ["qbittorrent"]="torrent",["utorrent"]="torrent",
        ["bittorrent"]="torrent",["transmission-qt"]="torrent",["transmission-daemon"]="torrent",
        ["deluge"]="torrent",["deluged"]="torrent",["tixati"]="torrent",["biglybt"]="torrent",
        ["vuze"]="torrent",["mediaget"]="torrent",["frostwire"]="torrent",
        ["aria2c"]="torrent",["motrix"]="torrent",["fdm"]="torrent",["picotorrent"]="torrent",["halite"]="torrent",["webtorrent"]="torrent",
        // бэкап
        ["veeam"]="backup",["acronis"]="backup",["macrium"]="backup",["cobian"]="backup",["duplicati"]="backup",["backblaze"]="backup",
    };

    internal static bool InGameDir(string path)
    {
        // Lower-cases the path and checks the GameDirs markers as plain substrings, so the markers
        // must stay lowercase.
        string p = path.ToLowerInvariant();
        return GameDirs.Any(p.Contains);
    }

    /// <summary>Категория: браузер / игра / обновление / облако / медиа / разработка / торрент / бэкап — для оценки соединений.</summary>
    static string Category(string path, string name)
    {
        // A row with no path falls back to its display name, whose extension is stripped the same
        // way: "steam.exe" gives the stem "steam".
        string stem = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(path) ? name : path);
        // The exact lookup in Known comes first, so listed names win over the substring rules
        // below; for example "yandexdisksetup" is cloud from Known and never reaches the "setup"
        // rule.
        if (Known.TryGetValue(stem, out string? cat))
            return cat;
        // Path rules run on the lowercased path, which is why the markers below are written in
        // lowercase with their backslashes.
        string lower = path.ToLowerInvariant();
        if (lower.Contains(@"\tor browser\"))
            return "browser";
        if (GameDirs.Any(lower.Contains))
            return "game";
        // Name fragments are the last resort: any stem containing update, setup or install counts
        // as an updater, e.g. "FooSetup".
        if (stem.Contains("update", StringComparison.OrdinalIgnoreCase) || stem.Contains("setup", StringComparison.OrdinalIgnoreCase)
            || stem.Contains("install", StringComparison.OrdinalIgnoreCase))
            return "update";
        if (stem.Contains("torrent", StringComparison.OrdinalIgnoreCase))
            return "torrent";
        // An empty string means no known role; Judge treats it as the strict case, and several of
        // its rules fire only then.
        return "";
    }

    /// <summary>
    /// The trailing backslash stops a sibling such as "C:\Windows.old\..." from passing as inside
    /// the Windows folder.
    /// </summary>
    static bool InWindows(string path)
        => path.StartsWith(Dirs.Windows + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>Лежит в папке Windows, но не во временной или скрытой её части.</summary>
    public static bool IsSystemPath(string path) => path.Length > 0 && InWindows(path) && !OddPlace(path);

    /// <summary>Установленная программа (Program Files или зарегистрирована в системе): нормальное место для связи без подписи.</summary>
    static bool Installed(string path)
    {
        // The backslash keeps "Program Files" from prefix-matching "Program Files (x86)" or other
        // siblings.
        string pf = Dirs.ProgramFiles + "\\";
        if (path.StartsWith(pf, StringComparison.OrdinalIgnoreCase))
            return true;
        // Dirs.ProgramFilesX86 may be empty; the length check keeps it from becoming a bare "\"
        // prefix that would match almost any path.
        string pf86 = Dirs.ProgramFilesX86;
        // The registration check through Protection.IsInstalledProgram runs only for paths longer
        // than a drive root that are not in an odd place. A registered program sitting in Temp
        // therefore still counts as not installed.
        return (pf86.Length > 0 && path.StartsWith(pf86 + "\\", StringComparison.OrdinalIgnoreCase))
            || (path.Length > 3 && !OddPlace(path) && Protection.IsInstalledProgram(path));
    }

    /// <summary>Временная папка, папка Public, корзина, служебные папки Windows: туда никакая достойная программа не ставится.</summary>
    static bool OddPlace(string path)
    {
        // Works on the lowercased parent folder, because OddDirs is stored lowercase without a
        // trailing backslash.
        string p = path.ToLowerInvariant();
        // For the roaming, local and ProgramData roots, only the immediate parent counts. A file
        // directly in %AppData% is odd, while %AppData%\Vendor\a.exe is not, unless an OddDirs
        // entry covers it.
        string dir = (Path.GetDirectoryName(p) ?? "").TrimEnd('\\');
        if (OddDirs.Any(o => dir == o || dir.StartsWith(o + "\\", StringComparison.Ordinal)))
            return true;
        // прямо в корне %AppData%, %LocalAppData%, %ProgramData%
        return dir == Dirs.Roaming.ToLowerInvariant() || dir == Dirs.Local.ToLowerInvariant() || dir == Dirs.ProgramData.ToLowerInvariant();
    }

    /// <summary>
    /// Returns signature status and publisher, cached by path together with the file's last-write
    /// time, so a replaced file is checked again.
    /// </summary>
    static (bool Signed, string Publisher) Trust(string path)
    {
        DateTime stamp;
        // When the write time cannot be read, the file counts as unsigned with no publisher, and
        // nothing is cached.
        try { stamp = File.GetLastWriteTimeUtc(path); } catch { return (false, ""); }
        if (SigCache.TryGetValue(path, out var cached) && cached.Stamp == stamp)
            return (cached.Signed, cached.Publisher);
        bool s = false; string pub = "";
        // A failure in either check is swallowed and leaves unsigned or an empty publisher. That
        // result is still cached until the write time changes.
        try { s = Native.HasValidSignature(path); } catch { }
        try { pub = Protection.Signer(path); } catch { }
        SigCache[path] = (stamp, s, pub);
        return (s, pub);
    }

    /// <summary>Имя для пользователя: описание из версии файла («Google Chrome  (chrome.exe)»), а не только имя файла. Кэшируется.</summary>
    static string NiceName(string path) => NameCache.GetOrAdd(path, p =>
    {
        // NameCache keeps the first result for each path for the life of the process.
        string file = Path.GetFileName(p);
        try
        {
            string? d = FileVersionInfo.GetVersionInfo(p).FileDescription?.Trim();
            // Descriptions longer than 60 characters, or equal to the file name, are ignored. Read
            // errors also fall back to the bare file name.
            if (!string.IsNullOrEmpty(d) && d.Length <= 60 && !d.Equals(file, StringComparison.OrdinalIgnoreCase))
                return d + "  (" + file + ")";
        }
        catch { }
        return file;
    });

    /// <summary>Трафик программ по статистике Windows за days суток: запрос в отдельном MTA-потоке с таймаутом.</summary>
    public static List<AppUsage> History(int days, out string? error)
    {
        // One day means since local midnight, not the last 24 hours; longer periods count back
        // from now, so days = 7 covers the last 168 hours.
        var end = DateTimeOffset.Now;
        var start = days <= 1 ? new DateTimeOffset(DateTime.Today) : end.AddDays(-days);
        List<AppUsage> raw = new();
        string? err = null;
        // The query runs on its own background MTA thread and hands its results and error back
        // through the captured raw and err variables.
        var thr = new Thread(() => { try { raw = WinRtUsage.Query(start, end, out err); } catch (Exception ex) { err = ex.Message; } }) { IsBackground = true };
        thr.SetApartmentState(ApartmentState.MTA);
        thr.Start();
        // Waits at most 60 seconds. On timeout the thread is left running, the timeout message
        // replaces err, and whatever raw holds at that moment is used.
        if (!thr.Join(TimeSpan.FromSeconds(60)))
            err = Loc.T("Windows не ответила на запрос статистики трафика.");
        error = err;
        // Entries with the same Id, compared case-insensitively, are summed and keep the first
        // name. Apps with zero bytes in both directions are dropped.
        return raw.GroupBy(u => u.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => new AppUsage(g.Key, g.First().Name, g.Sum(x => x.Sent), g.Sum(x => x.Received)))
            .Where(u => u.Sent + u.Received > 0)
            .ToList();
    }

    static Dictionary<string, string> DeviceMapCached()
    {
        var map = _devMap;
        // Reuses the map for up to 60,000 ms of TickCount64; a volume mounted later is seen only
        // after the next rebuild.
        if (map != null && Environment.TickCount64 - _devMapAt < 60_000) return map;
        map = Native.DeviceMap();
        _devMap = map;
        _devMapAt = Environment.TickCount64;
        return map;
    }

    static string DevicePathToDos(string id, Dictionary<string, string> map)
    {
        foreach (var (dev, dos) in map)
        {
            // Requires a backslash after the device name, so volume 1 cannot match volume 10 by
            // prefix. Example: with "\device\harddiskvolume4" mapped to "C:",
            // "\device\harddiskvolume4\windows\a.exe" becomes "C:\windows\a.exe".
            if (id.StartsWith(dev + "\\", StringComparison.OrdinalIgnoreCase))
                return dos + id[dev.Length..];
        }
        // An empty result makes RowFor keep the raw device id as the row path.
        return "";
    }

    // ---------------------------------------------------------------- порты и таблицы -------------
    static int Port(uint p) => (((int)p & 0xFF) << 8) | (int)((p >> 8) & 0xFF);

    static IntPtr Table(bool tcp, int af, out int size)
    {
        // size starts at 0, so the first call passes a null buffer and only learns how large the
        // table is.
        size = 0;
        for (int attempt = 0; attempt < 5; attempt++)
        {
            IntPtr buf = size > 0 ? Marshal.AllocHGlobal(size) : IntPtr.Zero;
            uint r = tcp ? GetExtendedTcpTable(buf, ref size, false, af, 5, 0)
                         : GetExtendedUdpTable(buf, ref size, false, af, 1, 0);
            // On success the caller owns the buffer and must release it with Marshal.FreeHGlobal,
            // as Connections does in its finally blocks.
            if (r == 0 && buf != IntPtr.Zero)
                return buf;
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            // 122 means the buffer was too small; any other error ends the loop. A zero result
            // with no buffer is retried as well.
            if (r != 122 && (r != 0 || buf != IntPtr.Zero)) break;           // не «буфер мал»
            // Adds 4 KB on top of the size the API reported, because the table can grow between
            // calls. After five attempts, Zero means no table.
            size += 4096;
        }
        return IntPtr.Zero;
    }

    static IPAddress V6(IntPtr p)
    {
        // Copies the 16 address bytes of an IPv6 row; the scope id that follows is not read.
        byte[] b = new byte[16];
        Marshal.Copy(p, b, 0, 16);
        return new IPAddress(b);
    }

    /// <summary>Соединения и слушающие порты (TCP+UDP, IPv4+IPv6).</summary>
    public static List<Conn> Connections()
    {
        var res = new List<Conn>();
        // Reads TCP then UDP for IPv4, then the same for IPv6. A table that cannot be fetched is
        // skipped instead of failing the whole list.
        foreach (int af in new[] { AF_INET, AF_INET6 })
        {
            IntPtr buf = Table(true, af, out _);
            if (buf != IntPtr.Zero)
            {
                try
                {
                    // The buffer starts with a 4-byte row count followed by fixed-size rows: 24
                    // bytes for IPv4 (six 4-byte fields) and 56 for IPv6.
                    int n = Marshal.ReadInt32(buf);
                    int size = af == AF_INET ? 24 : 56;
                    for (int i = 0; i < n; i++)
                    {
                        IntPtr row = buf + 4 + i * size;
                        if (af == AF_INET)
                        {
                            // IPv4 fields are state, local address, local port, remote address,
                            // remote port and PID, 4 bytes each. The addresses go to IPAddress in
                            // the byte order they are stored.
                            uint state = (uint)Marshal.ReadInt32(row), la = (uint)Marshal.ReadInt32(row, 4);
                            uint lp = (uint)Marshal.ReadInt32(row, 8), ra = (uint)Marshal.ReadInt32(row, 12);
                            uint rp = (uint)Marshal.ReadInt32(row, 16);
                            int pid = Marshal.ReadInt32(row, 20);
                            // Port swaps the two low bytes because the table keeps ports in
                            // network byte order: 0x5000 becomes 80.
                            res.Add(new Conn(pid, true, new IPAddress(la), Port(lp), new IPAddress(ra), Port(rp), (int)state));
                        }
                        else
                        {
                            // IPv6 row: local address at 0, its scope id at 16 (skipped), local
                            // port at 20, remote address at 24, remote scope at 40 (skipped),
                            // remote port at 44, state at 48 and PID at 52.
                            IPAddress la = V6(row);
                            uint lp = (uint)Marshal.ReadInt32(row, 20);
                            IPAddress ra = V6(row + 24);
                            uint rp = (uint)Marshal.ReadInt32(row, 44);
                            int state = Marshal.ReadInt32(row, 48);
                            int pid = Marshal.ReadInt32(row, 52);
                            res.Add(new Conn(pid, true, la, Port(lp), ra, Port(rp), state));
                        }
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            buf = Table(false, af, out _);
            if (buf != IntPtr.Zero)
            {
                try
                {
                    int n = Marshal.ReadInt32(buf);
                    // UDP rows have no remote end or state. They are 12 bytes for IPv4 (address,
                    // port, PID) and 28 for IPv6 (address, scope id, port, PID). The remote side
                    // is filled with the Any address, port 0 and state 0.
                    int size = af == AF_INET ? 12 : 28;
                    for (int i = 0; i < n; i++)
                    {
                        IntPtr row = buf + 4 + i * size;
                        if (af == AF_INET)
                            res.Add(new Conn(Marshal.ReadInt32(row, 8), false, new IPAddress((uint)Marshal.ReadInt32(row)),
                                Port((uint)Marshal.ReadInt32(row, 4)), IPAddress.Any, 0, 0));
                        else
                            res.Add(new Conn(Marshal.ReadInt32(row, 24), false, V6(row),
                                Port((uint)Marshal.ReadInt32(row, 20)), IPAddress.IPv6Any, 0, 0));
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
        }
        return res;
    }

    /// <summary>Во внешний мир ходит (global unicast), а не локальная сеть и не петля.</summary>
    public static bool IsPublic(IPAddress a)
    {
        // An IPv4 address wrapped in IPv6 (::ffff:a.b.c.d) is judged by the IPv4 rules.
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        if (IPAddress.IsLoopback(a)) return false;
        if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            byte[] b = a.GetAddressBytes();
            if (b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224) return false;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;
            if (b[0] == 169 && b[1] == 254) return false;
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;   // CGNAT
            return true;
        }
        // For IPv6, the unspecified, link-local, multicast and site-local addresses are not
        // public.
        if (a.Equals(IPAddress.IPv6Any) || a.IsIPv6LinkLocal || a.IsIPv6Multicast || a.IsIPv6SiteLocal) return false;
        byte first = a.GetAddressBytes()[0];
        // Masking the low bit catches first bytes 0xFC and 0xFD alike; every other remaining IPv6
        // address is treated as public.
        return (first & 0xFE) != 0xFC;                                       // fc00::/7 — уникальный локальный
    }

    /// <summary>Слушает на всех интерфейсах (или по всем адресам IPv6) — не только 127.0.0.1.</summary>
    static bool AnyAddress(IPAddress a) => a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any);

    /// <summary>Сколько всего ПК скачал и отправил по всем сетевым картам (без петли, туннелей и виртуальных адаптеров).</summary>
    public static (long Received, long Sent) InterfaceTotals()
    {
        // Sums the cumulative counters of interfaces that are up. It skips loopback, tunnels,
        // adapters whose description contains "Virtual" and names starting with "vEthernet". An
        // interface whose statistics throw adds nothing, and an enumeration error returns the sums
        // gathered so far.
        long rx = 0, tx = 0;
        try
        {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up) continue;
                if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                if (n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) || n.Name.StartsWith("vEthernet", StringComparison.OrdinalIgnoreCase)) continue;
                try { IPInterfaceStatistics s = n.GetIPStatistics(); rx += s.BytesReceived; tx += s.BytesSent; }
                catch { }
            }
        }
        catch { }
        return (rx, tx);
    }

    // ---------------------------------------------------------------- брандмауэр: запреты Metla --
    public static HashSet<string> BlockedPaths()
    {
        // Case-insensitive, so Build's blocked.Contains(row.Path) matches regardless of letter
        // case.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules");
            // A missing rules key means no blocks; any registry error also returns the set
            // gathered so far.
            if (key == null) return paths;
            foreach (string name in key.GetValueNames())
            {
                if (key.GetValue(name) is not string v) continue;
                // Each value is a "|"-separated rule string. Only rules whose Name starts with
                // RulePrefix (case-sensitive), that block and that are active are kept, so rules
                // made by other tools are ignored.
                if (!v.Contains("|Name=" + RulePrefix, StringComparison.Ordinal)) continue;
                if (!v.Contains("|Action=Block|", StringComparison.OrdinalIgnoreCase)) continue;
                if (!v.Contains("|Active=TRUE|", StringComparison.OrdinalIgnoreCase)) continue;
                // App= holds the program path. Environment variables in it, such as
                // %ProgramFiles%, are expanded so the result can be compared with real paths.
                Match m = Regex.Match(v, @"\|App=([^|]+)\|");
                if (m.Success) paths.Add(Environment.ExpandEnvironmentVariables(m.Groups[1].Value));
            }
        }
        catch { }
        return paths;
    }

    /// <summary>
    /// netsh arguments for an outbound block rule named RulePrefix plus the file name; BlockedPaths
    /// later recognises the rule by that prefix.
    /// </summary>
    public static string BlockArgs(string path) => $"advfirewall firewall add rule name=\"{RulePrefix}{Path.GetFileName(path)}\" dir=out action=block program=\"{path}\" enable=yes";
    /// <summary>
    /// Deletes by both name and program, so a rule for a different file with the same file name is
    /// left in place.
    /// </summary>
    public static string UnblockArgs(string path) => $"advfirewall firewall delete rule name=\"{RulePrefix}{Path.GetFileName(path)}\" program=\"{path}\"";

    // Обратная связь: оценка учитывает, как программа грузит сеть (не только куда подключается).
    public static List<NetRow> Build(int days, IReadOnlyList<AppUsage>? history, IReadOnlyList<Conn> conns,
        IReadOnlyDictionary<int, (double Down, double Up)>? rates, ISet<string>? blocked)
        => Build(days, history, conns, rates, blocked, null, null);

    /// <summary>
    /// Row keys are "id:" for the shared Windows services row, "id:" plus an app id for store apps,
    /// "pid:" plus a name for processes known only by name, and a lowercased, version-normalized
    /// path for everything else.
    /// </summary>
    public static List<NetRow> Build(int days, IReadOnlyList<AppUsage>? history, IReadOnlyList<Conn> conns,
        IReadOnlyDictionary<int, (double Down, double Up)>? rates, ISet<string>? blocked, IReadOnlyList<AppUsage>? today,
        ISet<string>? autostart)
    {
        var rows = new Dictionary<string, NetRow>(StringComparer.OrdinalIgnoreCase);
        // Fetched once per call and used for both history ids and process image names.
        var map = DeviceMapCached();
        // An empty id goes to the Windows services row, and a "\device\" id becomes a path row
        // (the raw id if no drive matches). Anything else is a store app named by its own name or
        // by the id part before the first "_", e.g. "Vendor.App_abc" gives "Vendor.App".
        NetRow RowFor(AppUsage x) =>
            x.Id.Length == 0 ? Get(rows, "id:", () => new NetRow { Key = "id:", Name = Loc.T("Система Windows (службы)"), IsSystem = true })
            : x.Id.StartsWith(@"\device\", StringComparison.OrdinalIgnoreCase)
                ? ByPath(rows, DevicePathToDos(x.Id, map) is { Length: > 0 } dos ? dos : x.Id)
                : Get(rows, "id:" + x.Id, () => new NetRow
                    { Key = "id:" + x.Id.ToLowerInvariant(), Name = x.Name.Length > 0 ? x.Name : x.Id.Split('_')[0], Publisher = Loc.T("приложение из Microsoft Store") });

        if (history != null)                                   // трафик за весь период
        {
            foreach (AppUsage u in history)
            {
                // History creates rows even for programs not running now, so heavy past traffic is
                // still judged.
                NetRow r = RowFor(u); r.Received += u.Received; r.Sent += u.Sent;
            }
        }

        // за несколько суток: сегодняшний объём отдельно — он сравнивается с суточной нормой
        var todayBytes = new Dictionary<NetRow, (long Sent, long Rec)>();
        // For a single day the history already is today, so separate today totals are gathered
        // only for longer periods.
        if (today != null && days > 1)
        {
            foreach (AppUsage u in today)
            {
                NetRow r = RowFor(u); var (s, rc) = todayBytes.GetValueOrDefault(r); todayBytes[r] = (s + u.Sent, rc + u.Received);
            }
        }

        // процессы с соединениями или с заметной текущей скоростью
        var byPid = conns.Where(c => c.Pid > 0).GroupBy(c => c.Pid).ToDictionary(g => g.Key, g => g.ToList());
        // Candidate PIDs come from connections (PID 0 excluded) plus any process whose combined
        // rate is at least 1 byte per second, even with no socket.
        var pids = byPid.Keys.ToHashSet();
        if (rates != null)
            foreach (var (pid, (down, up)) in rates)
                if (pid > 0 && down + up >= 1.0) pids.Add(pid);

        var glob = new Dictionary<NetRow, List<Conn>>();              // соединения каждой строки — по ним судим
        Dictionary<int, string>? names = null;
        foreach (int pid in pids)
        {
            byPid.TryGetValue(pid, out List<Conn>? mine);
            mine ??= new List<Conn>();
            bool hasRate = rates != null && rates.TryGetValue(pid, out var rate) && rate.Down + rate.Up >= 1.0;
            // A PID is dropped when it has no such rate, no connection that Conn marks Active and
            // no TCP listener on all addresses; such processes get no row here.
            if (!hasRate && !mine.Any(c => c.Active || (c.Tcp && c.Listening && AnyAddress(c.Local)))) continue;

            NetRow row;
            // PID 4 shares the Windows services row with the history entries that have an empty
            // id.
            if (pid == 4) row = Get(rows, "id:", () => new NetRow { Key = "id:", Name = Loc.T("Система Windows (службы)"), IsSystem = true });
            else
            {
                // The path lookup falls back from the full process path to the image name resolved
                // through the device map, and then to the snapshot name below.
                string? path = Native.ProcessPath(pid);
                if (string.IsNullOrEmpty(path)) path = Native.ProcessImageName(pid, map);
                if (string.IsNullOrEmpty(path))
                {
                    // The snapshot is taken at most once per Build call and only when needed; the
                    // first entry for each PID supplies its name.
                    if ((names ??= Native.ProcessSnapshot().GroupBy(p => p.pid)
                            .ToDictionary(g => g.Key, g => g.First().name)).TryGetValue(pid, out string? pname) && pname.Length > 0)
                    {
                        // Names in ServiceHosts mark the row as system and keep their name
                        // unchanged; other names get ".exe". All PIDs with the same name share one
                        // "pid:" row.
                        bool host = ServiceHosts.Contains(pname);
                        if (!host && !pname.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) pname += ".exe";
                        string key = "pid:" + pname.ToLowerInvariant();
                        row = Get(rows, key, () => new NetRow { Key = key, Name = pname, IsSystem = host });
                    }
                    else continue;
                }
                else row = ByPath(rows, path);
            }
            // Several processes of one program add their PIDs, rates and connections to the same
            // row.
            if (!row.Pids.Contains(pid)) row.Pids.Add(pid);
            if (rates != null && rates.TryGetValue(pid, out var r)) { row.DownRate += r.Down; row.UpRate += r.Up; }
            if (!glob.TryGetValue(row, out var alive)) glob[row] = alive = new List<Conn>();
            alive.AddRange(mine);
        }

        // Every row is judged, including rows known only from history; blocked status needs a
        // known path.
        foreach (NetRow row in rows.Values)
        {
            glob.TryGetValue(row, out List<Conn>? conn);
            if (blocked != null && row.Path.Length > 0 && blocked.Contains(row.Path)) row.Blocked = true;
            // days is clamped to at least 1, so the per-day division in Judge never divides by
            // zero.
            Judge(row, Math.Max(1, days), conn ?? new List<Conn>(), todayBytes.TryGetValue(row, out var tb) ? tb : null, autostart);
        }

        // Orders rows by worst risk first, then by current rate, then by total bytes.
        return rows.Values.OrderByDescending(r => r.Risk).ThenByDescending(r => r.Rate).ThenByDescending(r => r.Received + r.Sent).ToList();
    }

    /// <summary>Строка по пути файла; версии в папках «\app-1.2.3\» сводятся в одну строку.</summary>
    static NetRow ByPath(Dictionary<string, NetRow> rows, string path)
    {
        // Version folders collapse in the key, so "c:\x\app\app-1.0.9\a.exe" and the same file
        // under "app-1.0.10" share one row.
        string key = AppVersion.Replace(path.ToLowerInvariant(), @"\app\");
        bool real = File.Exists(path);
        if (rows.TryGetValue(key, out NetRow? existing))
        {
            // If the row was first made from a path that no longer exists, such as an older
            // version seen in history, a later existing path replaces it together with its display
            // name.
            if (real && !File.Exists(existing.Path)) { existing.Path = path; existing.Name = NiceName(path); }
            return existing;
        }
        // NiceName is called only for files that exist; otherwise the bare file name is shown.
        var row = new NetRow { Key = key, Path = path, Name = real ? NiceName(path) : Path.GetFileName(path) };
        rows[key] = row;
        return row;
    }

    static NetRow Get(Dictionary<string, NetRow> rows, string key, Func<NetRow> make)
    {
        // make runs only on the first use of a key, so later callers get the same row object.
        if (!rows.TryGetValue(key, out var row)) rows[key] = row = make();
        return row;
    }

    /// <summary>Более высокий из двух уровней риска.</summary>
    static Risk Max(Risk a, Risk b) => a >= b ? a : b;

    /// <summary>Оценка риска строки: объём трафика в сутки (и сегодня), подпись, место файла, порты соединений.</summary>
    static void Judge(NetRow row, int days, List<Conn> conns, (long Sent, long Received)? today, ISet<string>? autostart)
    {
        var notes = new List<string>();
        var risk = Risk.Ok;
        string path = row.Path;
        bool real = path.Length > 0 && File.Exists(path);
        // троян под именем системного процесса
        bool masquerade = !string.IsNullOrEmpty(path) && Protection.IsMasquerade(path);
        // A path counts as system only when it lies in the Windows folder outside the odd
        // subfolders and is not masquerading. Rows already marked IsSystem count regardless.
        bool system = row.IsSystem || (IsSystemPath(path) && !masquerade);
        // Store apps are the "id:" rows other than the shared Windows services row.
        bool store = row.Key.StartsWith("id:", StringComparison.Ordinal) && !row.IsSystem;
        bool transient = real && OddPlace(path);                               // временная / скрытая / Общая папка
        // deleted covers rows whose file is missing or unknown, including "pid:" rows without a
        // path and raw device ids. rawDeleted narrows it to drive-letter paths like "C:\...".
        bool deleted = !system && !store && !real;                               // файла нет
        bool rawDeleted = deleted && path.Length > 2 && path[1] == ':';            // путь известен, а файла уже нет
        // Only connections Conn marks Active are counted. net keeps those with a public remote
        // end, and spread is the number of distinct public remote addresses.
        var active = conns.Where(c => c.Active).ToList();
        var net = active.Where(c => IsPublic(c.Remote)).ToList();
        int spread = net.Select(c => c.Remote).Distinct().Count();
        // Distinct TCP ports the program listens on for all addresses, in ascending order;
        // listeners bound only to a specific address are left out.
        var listenOwn = conns.Where(c => c.Tcp && c.Listening && AnyAddress(c.Local)).Select(c => c.LocalPort).Distinct().OrderBy(p => p).ToList();

        row.Connections = active.Count;
        row.RemoteIps = spread;
        row.ConnTip = ConnSummary(active, net, listenOwn);

        // объём в сутки; если сегодня уже больше — берём сегодняшний
        long sent = row.Sent / days, recv = row.Received / days;
        // The per-day figure is the total divided by days, replaced by today's total when that is
        // larger. Example: 7 days with 1.4 GB sent gives 200 MB a day; if 600 MB went out today,
        // sent becomes 600 MB, fresh is set and the upload limit is exceeded.
        bool fresh = false;
        if (today != null)
        {
            if (today.Value.Sent > sent) { sent = today.Value.Sent; fresh = true; }
            if (today.Value.Received > recv) { recv = today.Value.Received; fresh = true; }
        }
        bool heavy = sent > HeavyUpload || recv > HeavyDownload;

        // подпись проверяется лениво и не больше одного раза
        bool trusted = system || store;
        // Deleted files count as already checked with an unknown (null) answer, so Signed never
        // touches a missing file. Trusted rows report signed with no check.
        bool known = trusted || deleted;                                         // удалённый файл не с чем сверить
        bool? signedCache = trusted ? true : (bool?)null;
        bool signedDone = trusted || known;
        bool? Signed()
        {
            // For all other rows the first call checks the file once through Trust and fills an
            // empty publisher; later calls reuse that answer.
            if (signedDone) return signedCache;
            var (s, pub) = Trust(path);
            if (row.Publisher.Length == 0) row.Publisher = pub;
            signedCache = s;
            signedDone = true;
            return s;
        }
        // IsSigned and IsUnsigned are both false for an unknown answer; a rule written as
        // !IsSigned() therefore still applies to deleted rows.
        bool IsSigned() => Signed() is true;
        bool IsUnsigned() => Signed() is false;

        if (system && row.Publisher.Length == 0) row.Publisher = "Microsoft Windows";
        // The category is dropped next unless the file exists outside odd places, is not
        // masquerading, and is installed or signed. Short-circuiting means the signature is
        // checked here only for files that are not installed.
        string cat = Category(path, row.Name);
        // категорию по имени получает только установленная или подписанная программа на своём месте:
        // иначе вирус под именем известной программы избежал бы проверки.
        if (cat.Length > 0 && !trusted && (!real || transient || masquerade || (!Installed(path) && !IsSigned())))
            cat = "";

        // маскировка под системный процесс, который ходит в сеть, — сразу опасно
        if (masquerade && (net.Count > 0 || heavy))
        {
            // Masquerading becomes Danger only with public connections or heavy traffic.
            risk = Risk.Danger;
            notes.Add(Loc.T("выдаёт себя за системный процесс Windows"));
        }
        if (heavy)
        {
            // The text shows today's volume or the per-day average, depending on fresh.
            string what = $"↓ {Fmt.Size(recv)}  ↑ {Fmt.Size(sent)} {Loc.T(fresh ? "сегодня" : "в сутки")}";
            if (cat == "torrent")
            {
                risk = Max(risk, Risk.Info);
                notes.Add(Loc.T("торрент-клиент, большой трафик для него обычен") + ": " + what);
            }
            else if (trusted || cat.Length > 0)
            {
                risk = Max(risk, Risk.Info);
                notes.Add(Loc.T("много трафика, но для такой программы это обычно") + ": " + what);
            }
            else
            {
                // отдаёт больше, чем получает, — хуже: так уходят данные
                bool leaking = sent > HeavyUpload && sent > recv;
                // For unknown programs: signed gives Suspicious. An unknown signature gives
                // Suspicious only when a drive path is known but the file is gone, and Info
                // otherwise. Unsigned gives Danger for odd places, masquerading, or sending over
                // 500 MiB a day and more than is received; otherwise Suspicious.
                bool? s = Signed();
                risk = Max(risk, s == true ? Risk.Suspicious : s is null ? (rawDeleted ? Risk.Suspicious : Risk.Info) : (transient || masquerade || leaking) ? Risk.Danger : Risk.Suspicious);
                notes.Add(Loc.T("большой расход трафика") + ": " + what);
                if (rawDeleted) notes.Add(Loc.T("файл программы уже удалён"));
            }
        }
        else if (sent > 200L << 20 && row.Sent > row.Received * 3 / 2 && !trusted && cat is ("" or "update") && !deleted)
        {
            // отдаёт заметно больше, чем получает, и не известна как программа с таким трафиком
            risk = Max(risk, Risk.Suspicious);
            // This branch is reached only below the heavy limits: over 200 MiB sent a day while
            // total sent exceeds 1.5 times total received. Example: 3 GiB sent and 1 GiB received
            // over 7 days is about 439 MiB a day at 3:1, so an untrusted uncategorised or updater
            // program becomes Suspicious.
            notes.Add(Loc.T("отправляет в сеть больше, чем получает") + ": ↑ " + Fmt.Size(sent) + " " + Loc.T("в сутки"));
        }

        // The port rules below look only at remote ports of public connections, each port counted
        // once.
        var ports = net.Select(c => c.RemotePort).ToHashSet();
        var miners = ports.Where(MinerStrong.Contains).ToList();
        var weakMiners = ports.Where(MinerWeak.Contains).ToList();

        // порты майнинг-пулов
        if (miners.Count > 0 && !system)
        {
            bool? s = Signed();
            // Strong mining ports: an unknown signature, or a signed file outside odd places,
            // gives Suspicious. An unsigned file, or a signed one in an odd place, gives Danger.
            risk = Max(risk, s is null ? Risk.Suspicious : (s == true && !transient ? Risk.Suspicious : Risk.Danger));
            notes.Add(Loc.T("соединение с портом майнинг-пула") + " (" + string.Join(", ", miners) + ")");
        }
        else if (weakMiners.Count > 0 && !system && cat is not ("browser" or "game" or "torrent" or "media" or "dev"))
        {
            // Weak ports are considered only when no strong port matched, and are skipped for the
            // browser, game, torrent, media and dev categories.
            bool? s = Signed();
            risk = Max(risk, (s == false || transient) ? Risk.Suspicious : Risk.Info);
            notes.Add(Loc.T("соединение с портом, который часто используют майнеры и трояны") + " (" + string.Join(", ", weakMiners) + ")");
        }
        var rats = ports.Where(RatPorts.Contains).ToList();
        // Deleted files pass !IsSigned() and reach this rule, but only at Info.
        if (rats.Count > 0 && !system && !IsSigned())
        {
            risk = Max(risk, deleted ? Risk.Info : transient ? Risk.Danger : Risk.Suspicious);
            notes.Add(Loc.T("соединение с портом, который используют программы удалённого управления (RAT)") + " (" + string.Join(", ", rats) + ")");
        }
        // через IRC управляют ботнетами
        if (ports.Any(IrcPorts.Contains) && !system)
        {
            // Unsigned files or files in odd places are Suspicious; everything else is Info.
            risk = Max(risk, (Signed() == false || transient) ? Risk.Suspicious : Risk.Info);
            notes.Add(Loc.T("соединение с IRC-сервером (так управляют ботнетами)"));
        }
        bool torApp = path.Contains(@"\Tor Browser\", StringComparison.OrdinalIgnoreCase);
        // Tor ports are matched both as remote ports and as the program's own all-address
        // listeners. A file under a "Tor Browser" folder gets only Info.
        if (ports.Any(TorPorts.Contains) || listenOwn.Any(TorPorts.Contains))
        {
            risk = Max(risk, torApp ? Risk.Info : (transient ? Risk.Danger : Signed() == false ? Risk.Suspicious : Risk.Info));
            notes.Add(torApp ? Loc.T("Tor Browser — анонимная сеть") : Loc.T("соединение через сеть Tor"));
        }
        // системные утилиты-загрузчики (mshta, certutil, bitsadmin, rundll32…) в интернете
        if (system && !row.IsSystem && net.Count > 0 && NetLolBins.Contains(Path.GetFileName(path)))
        {
            // This applies only to rows judged system by their path and not by IsSystem: tools
            // from NetLolBins with public connections. powershell and rundll32 get Info, the rest
            // Suspicious.
            string file = Path.GetFileName(path).ToLowerInvariant();
            risk = Max(risk, file is "powershell.exe" or "rundll32.exe" ? Risk.Info : Risk.Suspicious);
            notes.Add(Loc.T("системная утилита выходит в интернет — так работают загрузчики вредоносов"));
        }
        int spreadN = row.RemoteIps;
        // Browsers and torrent clients are exempt. Example: an unsigned file with 150 public
        // addresses is Suspicious and with 300 or more is Danger; signed or unknown files get
        // Info.
        if (spreadN >= 100 && !system && cat is not ("browser" or "torrent"))
        {
            risk = Max(risk, IsUnsigned() ? (spreadN >= 300 ? Risk.Danger : Risk.Suspicious) : Risk.Info);
            notes.Add(Loc.T("соединения с разными адресами") + $": {spreadN} — " + Loc.T("так ведут себя черви и сканеры сети"));
        }

        // без подписи: выходит в интернет не из установленного места или слушает порт, что ей не положено
        bool outbound = (net.Count > 0 && (transient || (!Installed(path) && cat.Length == 0))) || (listenOwn.Count > 0 && !ListenOk(cat));
        // outbound is set by public traffic from an odd place or from an uninstalled,
        // uncategorised file, or by all-address listeners outside the ListenOk categories. Only
        // the first matching branch applies, in the order odd-place traffic, listening,
        // uninstalled traffic.
        if (real && !system && outbound && IsUnsigned())
        {
            if (net.Count > 0 && transient)
            {
                risk = Max(risk, Risk.Suspicious);
                notes.Add(Loc.T("без цифровой подписи, запущена из временной или скрытой папки и выходит в интернет"));
            }
            else if (listenOwn.Count > 0 && !ListenOk(cat))
            {
                // Listener rating: an odd place gives Danger, an installed program Info, anything
                // else Suspicious; the note lists at most five ports.
                risk = Max(risk, transient ? Risk.Danger : (Installed(path) ? Risk.Info : Risk.Suspicious));
                notes.Add(Loc.T("без цифровой подписи и принимает входящие соединения из любой сети")
                    + $" ({Loc.T("порты")} {string.Join(", ", listenOwn.Take(5))})");
            }
            else if (net.Count > 0 && !Installed(path) && cat.Length == 0)
            {
                risk = Max(risk, Risk.Info);
                notes.Add(Loc.T("без цифровой подписи, выходит в интернет"));
            }
        }
        // без подписи, в автозапуске и держит соединение не по 80/443
        if (real && !system && autostart != null && autostart.Contains(path) && !Installed(path) && cat.Length == 0
            && net.Any(c => c.RemotePort is not (80 or 443)) && IsUnsigned())
        {
            // The autostart match uses the set's own comparer. One public connection on a port
            // other than 80 or 443 is enough.
            risk = Max(risk, Risk.Suspicious);
            notes.Add(Loc.T("без подписи, стартует вместе с Windows и постоянно держит соединение"));
        }
        // The "unavailable" note is added only when some rule already raised the risk. An empty
        // path means no process path could be read, hence the hint to restart as administrator.
        if (deleted && !rawDeleted && risk != Risk.Ok)
            notes.Add(Loc.T(path.Length == 0 ? "файл программы недоступен — Перезапустите Метлу от администратора" : "файл программы недоступен"));

        // The firewall note goes first; if it is the only note, a neutral note is still added
        // after it.
        if (row.Blocked) notes.Insert(0, Loc.T("заблокирована в брандмауэре"));
        if (notes.Count == 0 || (notes.Count == 1 && row.Blocked))
        {
            // System rows say "Windows component"; other rows use the first line of the connection
            // summary, which is skipped when empty.
            string note = system ? Loc.T("компонент Windows") : row.ConnTip.Split('\n')[0];
            if (note.Length > 0) notes.Add(note);
        }
        row.Risk = risk;
        row.Detail = string.Join("; ", notes);
    }

    /// <summary>Категории, которым нормально слушать входящие порты: торренты, игры, разработка, медиа, облака.</summary>
    static bool ListenOk(string cat) => cat is "torrent" or "game" or "dev" or "media" or "cloud";

    /// <summary>
    /// Builds the multi-line tooltip. It lists public addresses with the six most used remote
    /// ports, the count of non-public active connections, up to eight all-address listening ports
    /// and a count per state. It ends with up to eight busiest public addresses, each shown with
    /// the port of its first connection. Judge uses the first line as a fallback note.
    /// </summary>
    static string ConnSummary(List<Conn> active, List<Conn> inet, List<int> listenAll)
    {
        var parts = new List<string>();
        if (inet.Count > 0)
        {
            var hosts = inet.GroupBy(c => c.RemotePort).OrderByDescending(g => g.Count()).Take(6).Select(g => g.Key);
            parts.Add(Loc.T("в интернете") + $": {inet.Select(c => c.Remote).Distinct().Count()} " + Loc.T("адр.") + $", {Loc.T("порты")} " + string.Join(", ", hosts));
        }
        // local counts every active connection that is not public, loopback included.
        int local = active.Count - inet.Count;
        if (local > 0) parts.Add(Loc.T("в локальной сети и на этом ПК") + $": {local}");
        if (listenAll.Count > 0)
            parts.Add(Loc.T("ждёт входящих на портах") + " " + string.Join(", ", listenAll.Take(8)));
        var states = active.GroupBy(c => c.State).Select(g => $"{StateName(g.Key)} {g.Count()}");
        if (active.Count > 0) parts.Add(string.Join(", ", states));
        var hostsLines = inet.GroupBy(c => c.Remote).OrderByDescending(g => g.Count()).Take(8)
            .Select(g => $"  {g.Key}:{g.First().RemotePort}");
        if (inet.Count > 0) parts.Add(string.Join("\n", hostsLines));
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Names the TCP state numbers of the IP Helper table; any other value, such as 2 (listening)
    /// or the 0 given to UDP rows, is printed as a number.
    /// </summary>
    static string StateName(int s) => s switch
    {
        5 => "ESTABLISHED",
        3 => "SYN_SENT",
        4 => "SYN_RCVD",
        6 => "FIN_WAIT1",
        7 => "FIN_WAIT2",
        8 => "CLOSE_WAIT",
        9 => "CLOSING",
        10 => "LAST_ACK",
        12 => "DELETE_TCB",
        _ => s.ToString(),
    };

    /// <summary>
    /// Shorthand without autostart data; days defaults to 7.
    /// </summary>
    public static List<Threat> Scan(IProgress<string>? progress, out List<NetRow> rows, int days = 7) => Scan(progress, out rows, days, null);

    public static List<Threat> Scan(IProgress<string>? progress, out List<NetRow> rows, int days, ISet<string>? autostart)
    {
        progress?.Report(Loc.T("Сеть: трафик программ и соединения…"));
        // Each source fails on its own: missing history or connections leave that part empty
        // instead of aborting the scan.
        List<AppUsage>? hist = null, todayHist = null; try { hist = History(days, out _); } catch { }
        if (days > 1) { try { todayHist = History(1, out _); } catch { } }
        List<Conn> conns; try { conns = Connections(); } catch { conns = new(); }
        // No live rates are passed, so processes count only through their connections.
        rows = Build(days, hist, conns, null, BlockedPaths(), todayHist, autostart);
        return rows.Where(r => r.Risk >= Risk.Info).Select(r => r.ToThreat()).ToList();
    }

    /// <summary>
    /// Compared with the remote ports of public connections in Judge; Tor ports are also matched
    /// against the program's listening ports.
    /// </summary>
    static readonly HashSet<int> MinerStrong = new() { 3333, 14433, 14444, 45560, 45700 };
    static readonly HashSet<int> MinerWeak = new() { 4444, 5555, 7777, 8888, 9999 };
    static readonly HashSet<int> IrcPorts = new() { 6667, 6697 };
    static readonly HashSet<int> TorPorts = new() { 9001, 9030, 9050, 9150 };
    static readonly HashSet<int> RatPorts = new() { 1177, 1604, 2404, 4782, 5552, 6606, 7707, 8808 };
    /// <summary>
    /// These tools are flagged only when they run from the Windows folder and reach public
    /// addresses.
    /// </summary>
    static readonly HashSet<string> NetLolBins = new(StringComparer.OrdinalIgnoreCase)
    {
        "mshta.exe", "regsvr32.exe", "certutil.exe", "wscript.exe", "cscript.exe", "msbuild.exe", "installutil.exe", "bitsadmin.exe", "powershell.exe", "rundll32.exe",
    };
    /// <summary>
    /// Used when no path can be read: matching names mark the row as system and do not get ".exe"
    /// appended.
    /// </summary>
    static readonly HashSet<string> ServiceHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost.exe", "lsass.exe", "services.exe", "wininit.exe", "spoolsv.exe", "MsMpEng.exe", "NisSrv.exe", "csrss.exe", "smss.exe", "System", "Registry",
    };
    static readonly Dictionary<string, string> Known = BuildKnown();
    /// <summary>
    /// Lowercase substrings matched against lowercased paths by InGameDir and Category.
    /// </summary>
    static readonly string[] GameDirs =
    {
        @"\steamapps\", @"\steamlibrary\", @"\epic games\", @"\epicgames\", @"\riot games\", @"\battle.net\", @"\ubisoft\",
        @"\gog galaxy\", @"\ea games\", @"\origin games\", @"\xboxgames\", @"\wargaming",
    };
    /// <summary>
    /// Normalized to lowercase without a trailing backslash and deduplicated, the form OddPlace
    /// compares parent folders against.
    /// </summary>
    static readonly string[] OddDirs = new[]
    {
        Dirs.Temp,
        Dirs.J(Dirs.Local, "Temp"),
        Dirs.J(Dirs.SystemDrive, "Users", "Public"),
        Dirs.J(Dirs.Windows, "Temp"),
        Dirs.J(Dirs.SystemDrive, "$Recycle.Bin"),
        Dirs.J(Dirs.SystemDrive, "PerfLogs"),
        Dirs.J(Dirs.Windows, "Tasks"),
        Dirs.J(Dirs.Windows, "tracing"),
        Dirs.J(Dirs.Windows, "System32", "Tasks"),
        Dirs.J(Dirs.Windows, "SysWOW64", "Tasks"),
        Dirs.J(Dirs.Windows, "System32", "spool", "drivers", "color"),
        Dirs.J(Dirs.Windows, "Registration", "CRMLog"),
    }.Select(p => p.TrimEnd('\\').ToLowerInvariant()).Distinct().ToArray();

    /// <summary>
    /// Concurrent dictionaries, so parallel scans can share them. SigCache entries are replaced
    /// when a file's write time changes; NameCache entries are kept for the life of the process.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime Stamp, bool Signed, string Publisher)> SigCache = new(StringComparer.OrdinalIgnoreCase);
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> NameCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Matches "\app-" followed by digits and dots and a closing backslash, e.g. "\app-1.0.9\".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex AppVersion = new(@"\\app-[\d.]+\\", RegexOptions.IgnoreCase);
}
