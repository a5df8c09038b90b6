/*
 * Builds the installed-program list from the registry's uninstall keys and then estimates when
 * each program was last used. List reads three registry views, drops updates and hidden entries,
 * removes duplicates by name and version, and picks a program folder through FolderOf.
 * FillLastUsed needs the Folder values List sets. It gathers timestamps from UserAssist, BAM,
 * Prefetch, Steam manifests and file access times, maps each to the deepest matching program
 * folder, and keeps the newest per folder. It refills the shared SteamSizes table as a side
 * effect. RunUninstaller splits an entry's uninstall command, launches it, and retries elevated
 * when the system asks for elevation.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Metla.Core;

/// <summary>Installed programs: Add/Remove inventory + usage estimate.</summary>
static class Programs
{
    // ---- inventory ----------------------------------------------------------

    static readonly Regex ComponentRe = new(
        @"visual c\+\+|redistributable|redist|runtime|\.net |\.net$|net framework|directx|driver|" +
        @"драйвер|\bsdk\b|webview2|update health|microsoft edge|windows (sdk|driver|app cert|software development)|" +
        @"vcredist|physx|chipset|realtek|intel\(r\)|\bintel\b|amd software|radeon|nvidia (graphics|hd audio|physx|frameview|usbc|install|update|app|geforce)|" +
        @"java\(tm\)|openjdk|\bjdk\b|\bjre\b|microsoft (update|office click|gameinput|xna)|windows pc health|" +
        @"teams machine-wide|vulkan|openal|xinput|ue4 prerequisites|epic online services|steamworks common|" +
        @"python launcher|git credential",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Minimum number of folders whose newest access time falls in the same clock hour for
    /// FillLastUsed to treat that hour as a mass refresh rather than use.
    /// </summary>
    const int ATimeBurst = 6;

    static HashSet<string>? _badDirs;
    /// <summary>
    /// Built lazily on first use. Entries are lowercase with no trailing backslash, so they compare
    /// directly with the normalized candidates in FolderOf. A candidate equal to one of these roots
    /// is too broad to be one program's folder.
    /// </summary>
    static HashSet<string> BadDirs => _badDirs ??= new[]
    {
        Dirs.Windows, Dirs.J(Dirs.Windows, "System32"), Dirs.J(Dirs.Windows, "SysWOW64"),
        Dirs.J(Dirs.Windows, "Installer"),
        Dirs.ProgramFiles, Dirs.ProgramFilesX86, Dirs.ProgramData, Dirs.User,
        Dirs.Local, Dirs.Roaming, Dirs.J(Dirs.Local, "Programs"),
        Dirs.J(Dirs.ProgramFiles, "Common Files"), Dirs.J(Dirs.ProgramFilesX86, "Common Files"),
        Dirs.J(Dirs.Local, "Package Cache"), Dirs.J(Dirs.ProgramData, "Microsoft", "Windows", "Start Menu"),
        Dirs.J(Dirs.ProgramData, "Package Cache")
    }.Select(p => p.TrimEnd('\\').ToLowerInvariant()).ToHashSet();

    /// <summary>
    /// Resolves the braced folder prefix that some UserAssist paths start with; paths whose prefix
    /// is not listed here are dropped.
    /// </summary>
    static readonly Dictionary<string, string> KnownFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ["{6D809377-6AF0-444B-8957-A3773F02200E}"] = Dirs.ProgramFiles,
        ["{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}"] = Dirs.ProgramFilesX86,
        ["{905E63B6-C1BF-494E-B29C-65B732D3D21A}"] = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        ["{F38BF404-1D43-42F2-9305-67DE0B28FC23}"] = Dirs.Windows,
        ["{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}"] = Dirs.J(Dirs.Windows, "System32"),
        ["{D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27}"] = Dirs.J(Dirs.Windows, "SysWOW64"),
        ["{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}"] = Dirs.Local,
        ["{3EB685DB-65F9-4CF6-A03A-E3EF65729F3D}"] = Dirs.Roaming,
        ["{62AB5D82-FDC1-4DC3-A9DD-070D1D495D97}"] = Dirs.ProgramData,
        ["{0762D272-C50A-4BB0-A382-697DCD729B80}"] = Dirs.J(Dirs.SystemDrive, "Users"),
        ["{A77F5D77-2E2B-44C3-A6A2-ABA601054A51}"] = Dirs.J(Dirs.Roaming, "Microsoft", "Windows", "Start Menu", "Programs"),
        ["{0139D44E-6AFE-49F2-8690-3DAFCAE6FFB8}"] = Dirs.J(Dirs.ProgramData, "Microsoft", "Windows", "Start Menu", "Programs"),
        ["{9E3995AB-1F9C-4F13-B827-48B24B6C7174}"] = Dirs.J(Dirs.Roaming, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned"),
        ["{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}"] = Dirs.Desktop,
        ["{C4AA340D-F20F-4863-AFEF-F87EF2E6BA25}"] = Dirs.J(Dirs.SystemDrive, "Users", "Public", "Desktop"),
    };

    /// <summary>
    /// Accepts only drive-rooted paths with something after the root: "C:\a" passes, while "C:\",
    /// UNC paths and relative paths fail.
    /// </summary>
    static bool AbsPath(string? p) => p != null && p.Length > 3 && p[1] == ':' && p[2] == '\\';

    /// <summary>
    /// Excludes executables whose lowercase name contains a NotUsageWords entry, e.g.
    /// "unins000.exe" or "updater.exe", so their runs do not count as use of the program.
    /// </summary>
    static bool IsUsageExe(string path)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        return name.EndsWith(".exe") && !NotUsageWords.Any(name.Contains);
    }

    // Squirrel launcher: app really lives in Update.exe\..\app-*\
    static bool IsSquirrelLauncher(string path)
    {
        // IsUsageExe rejects any name containing "update", so this lets an Update.exe count only
        // when a sibling app-* directory exists. An enumeration error counts as no.
        if (!Path.GetFileName(path).Equals("update.exe", StringComparison.OrdinalIgnoreCase)) return false;
        try { return Directory.EnumerateDirectories(Path.GetDirectoryName(path)!, "app-*").Any(); }
        catch { return false; }
    }

    /// <summary>
    /// Plain substring tests on the lowercase file name: "install" also catches "uninstall" and
    /// "installer", and "notif" catches "notifier".
    /// </summary>
    static readonly string[] NotUsageWords = ["unins", "uninst", "setup", "install", "update", "crash", "report",
        "service", "helper", "elevat", "broker", "container", "telemetry", "agent", "notif", "bootstrap", "maintenance"];

    public static List<InstalledProgram> List()
    {
        var result = new List<InstalledProgram>();
        var seen = new HashSet<string>();
        // The order matters for removing duplicates: the first view holding a given name and
        // version wins, so a 64-bit machine entry is kept over a matching 32-bit or per-user one.
        foreach (var (hive, view) in new[] {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default) })
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uk = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uk is null) continue;
            foreach (var sub in uk.GetSubKeyNames())
            {
                using var k = uk.OpenSubKey(sub);
                if (k is null) continue;
                // Reads a value as text and turns a read error into null, so one bad value only
                // blanks or skips that field.
                string? S(string n) { try { return k.GetValue(n)?.ToString(); } catch { return null; } }
                var name = S("DisplayName")?.Trim();
                var un = S("UninstallString");
                // Entries without a display name or an uninstall command are skipped, since
                // nothing could be shown or run for them.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(un)) continue;
                // Hidden system components and entries that name a parent product are left out.
                if (S("SystemComponent") == "1" || !string.IsNullOrEmpty(S("ParentKeyName"))) continue;
                var rel = (S("ReleaseType") ?? "").ToLowerInvariant();
                if (rel is "update" or "hotfix" or "security update" or "service pack") continue;
                var ver = S("DisplayVersion") ?? "";
                // The key is the lowercase name plus version, so the same product with another
                // version is listed separately.
                if (!seen.Add($"{name.ToLowerInvariant()}|{ver}")) continue;
                var publisher = (S("Publisher") ?? "").Trim();
                long size = 0;
                // EstimatedSize is read as kilobytes: 2048 becomes 2,097,152 bytes. A missing or
                // unparsable value leaves 0, which also sets SizeFromRegistry to false.
                if (long.TryParse(S("EstimatedSize"), out var kb)) size = kb * 1024;
                DateTime? installed = null;
                var iv = S("InstallDate") ?? "";
                // Only an eight-character yyyyMMdd value is parsed; any other form leaves the date
                // null.
                if (iv.Length == 8 && DateTime.TryParseExact(iv, "yyyyMMdd", null, DateTimeStyles.None, out var d)) installed = d;
                var folder = FolderOf(S("InstallLocation"), S("DisplayIcon"), un);
                // Without a usable install date, the folder's creation time stands in.
                // FillLastUsed later uses this value to filter access times.
                if (installed == null && folder != null)
                    try { installed = Directory.GetCreationTime(folder); } catch { }
                result.Add(new InstalledProgram
                {
                    RegKey = sub, Name = name, Version = ver, Publisher = publisher, Uninstall = un,
                    Folder = folder, Size = size, SizeFromRegistry = size > 0, Installed = installed,
                    IsComponent = ComponentRe.IsMatch(name) || publisher.StartsWith("Intel", StringComparison.OrdinalIgnoreCase)
                        || publisher.StartsWith("Realtek", StringComparison.OrdinalIgnoreCase)
                        || publisher.StartsWith("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase),
                });
            }
        }
        return result;
    }

    static string? ExePath(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = Environment.ExpandEnvironmentVariables(s.Trim());
        string p;
        if (s.StartsWith('"'))
        {
            int e = s.IndexOf('"', 1);
            // If the closing quote is missing, everything after the opening quote is taken.
            p = e > 0 ? s.Substring(1, e - 1) : s[1..];
        }
        else
        {
            int i = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            p = i >= 0 ? s.Substring(0, i + 4) : s.Split(',')[0];
        }
        p = p.Split(',')[0].Trim();
        return AbsPath(p) ? p : null;
    }

    static string? FolderOf(string? loc, string? icon, string? unin)
    {
        // Candidates are tried in this order: InstallLocation, then the icon's directory, then the
        // uninstaller's directory. The first one that passes the checks and exists is returned.
        var cands = new List<string>();
        if (!string.IsNullOrWhiteSpace(loc))
            cands.Add(Environment.ExpandEnvironmentVariables(loc.Trim().Trim('"')));
        foreach (var s in new[] { icon, unin })
        {
            var e = ExePath(s);
            // msiexec and rundll32 live in system folders, so their directory says nothing about
            // the program.
            if (e != null && Path.GetFileName(e).ToLowerInvariant() is not ("msiexec.exe" or "rundll32.exe"))
                cands.Add(Path.GetDirectoryName(e) ?? "");
        }
        foreach (var c in cands)
        {
            // Appending "\x" lets a root such as "D:\" pass this shape test. Normalized to "d:",
            // it is then rejected by the length check below.
            if (!AbsPath(c.TrimEnd('\\') + @"\x")) continue;
            string full;
            try { full = Path.GetFullPath(c).TrimEnd('\\').ToLowerInvariant(); } catch { continue; }
            // Rejects drive roots, the broad roots in BadDirs, and any path Safety.Under matches
            // for the Package Cache and Installer folders.
            if (full.Length <= 3 || BadDirs.Contains(full) || Safety.Under(full, Dirs.J(Dirs.ProgramData, "Package Cache").ToLowerInvariant(), Dirs.J(Dirs.Windows, "Installer").ToLowerInvariant()))
                continue;
            // The result keeps the original casing with no trailing backslash; FillLastUsed
            // lowercases it again for its keys.
            if (Directory.Exists(c)) return Path.GetFullPath(c).TrimEnd('\\');
        }
        return null;
    }

    // ---- last-used sources --------------------------------------------------

    static string Rot13(string s)
    {
        // Rotates ASCII letters by 13 and leaves every other character alone, so applying it twice
        // restores the input; UserAssist uses it on value names.
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            sb.Append(c is >= 'a' and <= 'z' ? (char)('a' + (c - 'a' + 13) % 26)
                     : c is >= 'A' and <= 'Z' ? (char)('A' + (c - 'A' + 13) % 26) : c);
        return sb.ToString();
    }

    static DateTime? FromFileTime(long ft)
    {
        // Non-positive values become null. So do results not after 1990 or more than two days past
        // now, so zero or corrupt timestamps never pass as dates.
        if (ft <= 0) return null;
        try { var d = DateTime.FromFileTime(ft); return d.Year > 1990 && d < DateTime.Now.AddDays(2) ? d : null; }
        catch { return null; }
    }

    /// <summary>
    /// Returns only the target part of Lnk, or null when the shortcut cannot be parsed.
    /// </summary>
    public static string? LnkTarget(string path) => Lnk(path).Target;

    /// <summary>Minimal .lnk reader: target path + StringData (arguments).</summary>
    public static (string? Target, string? Args) Lnk(string path)
    {
        // Reads at most 64 KiB and parses in place. Any exception, including a read past the
        // buffer, returns (null, null).
        try
        {
            byte[] b;
            using (var f = File.OpenRead(path))
            {
                b = new byte[65536];
                int n = f.Read(b, 0, b.Length);
                Array.Resize(ref b, n);
            }
            // Files shorter than 78 bytes, or whose first 32-bit value is not 0x4C, are treated as
            // non-shortcuts.
            if (b.Length < 78 || BitConverter.ToUInt32(b, 0) != 0x4C) return (null, null);
            var flags = BitConverter.ToUInt32(b, 20);
            // Flag bit 0x80 decides whether the trailing string fields are UTF-16 or single-byte.
            bool uni = (flags & 0x80) != 0;
            int i = 76;
            // With flag bit 1 set, a block prefixed by its own 16-bit length starts at offset 76
            // and is skipped, so i moves to the next block.
            if ((flags & 1) != 0) i += 2 + BitConverter.ToUInt16(b, i);
            string? target = null;
            // With flag bit 2 set, the block at i carries the target path. Its first 32-bit value
            // is its total size, used at the end to step past it.
            if ((flags & 2) != 0 && i + 32 <= b.Length)
            {
                int size = (int)BitConverter.ToUInt32(b, i);
                uint llSize = BitConverter.ToUInt32(b, i + 4);
                if ((BitConverter.ToUInt32(b, i + 8) & 1) != 0)
                {
                    if (llSize >= 36)
                    {
                        // When the block's header is at least 36 bytes, the value at i+28 is an
                        // offset to a UTF-16 path. The path is read up to the first two-byte zero.
                        uint uo = BitConverter.ToUInt32(b, i + 28);
                        if (uo != 0)
                        {
                            int s = i + (int)uo, e = s;
                            while (e + 1 < b.Length && (b[e] != 0 || b[e + 1] != 0)) e += 2;
                            target = Encoding.Unicode.GetString(b, s, Math.Max(0, e - s));
                        }
                    }
                    if (target == null)
                    {
                        // Fallback: the offset at i+16 points to a zero-terminated single-byte
                        // path, decoded with the current culture's ANSI code page.
                        int s = i + (int)BitConverter.ToUInt32(b, i + 16);
                        int e = Array.IndexOf(b, (byte)0, s, b.Length - s);
                        if (e > s)
                        {
                            // On .NET, GetEncoding returns legacy ANSI code pages only after this
                            // provider is registered.
                            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                            target = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage)
                                .GetString(b, s, e - s);
                        }
                    }
                    // A relative or empty target is discarded.
                    if (!AbsPath(target)) target = null;
                }
                i += size;
            }
            string? args = null;
            foreach (uint flag in new uint[] { 0x04, 0x08, 0x10, 0x20 }) // Name, RelativePath, WorkingDir, Arguments
            {
                // String fields lie back to back in flag order, each led by a 16-bit character
                // count. Every present field must be skipped to reach the arguments: a Unicode
                // count of 5 consumes 2 + 10 bytes.
                if ((flags & flag) == 0) continue;
                if (i + 2 > b.Length) break;
                int cc = BitConverter.ToUInt16(b, i);
                i += 2;
                int bytes = uni ? cc * 2 : cc;
                // Truncated data stops parsing, and any target already found is kept.
                if (i + bytes > b.Length) break;
                string s = uni ? Encoding.Unicode.GetString(b, i, bytes) : Encoding.Default.GetString(b, i, bytes);
                i += bytes;
                if (flag == 0x20) args = s;
            }
            return (target, args);
        }
        catch { return (null, null); }
    }

    static Dictionary<string, DateTime> UserAssist()
    {
        // Collects the newest launch time per executable path from the current user's UserAssist
        // counters.
        var u = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        using var uk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist");
        if (uk is null) return u;
        foreach (var g in uk.GetSubKeyNames())
        {
            using var k = uk.OpenSubKey(g + @"\Count");
            if (k is null) continue;
            foreach (var v in k.GetValueNames())
            {
                // Each entry holds a file time at byte offset 60, so at least 68 bytes are
                // required.
                if (k.GetValue(v) is not byte[] d || d.Length < 68) continue;
                var path = Rot13(v);
                // A braced prefix is replaced from KnownFolders. E.g. "{id}\app.exe", with id
                // mapped to C:\Program Files, becomes "C:\Program Files\app.exe".
                if (path.StartsWith('{'))
                {
                    int i = path.IndexOf('}');
                    if (i < 0 || !KnownFolders.TryGetValue(path[..(i + 1)], out var base_)) continue;
                    path = base_ + path[(i + 1)..];
                }
                if (!AbsPath(path)) continue;
                var t = FromFileTime(BitConverter.ToInt64(d, 60));
                if (t == null) continue;
                // Shortcut entries are replaced by their target so they compare with executable
                // paths; unreadable shortcuts are dropped.
                if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    path = LnkTarget(path) ?? "";
                    if (path.Length == 0) continue;
                }
                // When several entries resolve to one path, the newest time wins.
                if (u.TryGetValue(path, out var old) && t <= old) continue;
                u[path] = t.Value;
            }
        }
        return u;
    }

    // Background Activity Moderator: last run time per executable
    static Dictionary<string, DateTime> Bam()
    {
        var u = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // Each pair from Native.DeviceMap gives a device prefix and the text that replaces it,
        // turning \Device\... value names into drive paths.
        var map = Native.DeviceMap();
        // Two key locations are tried. The break at the end of the loop body means the second is
        // read only when the first is missing.
        foreach (var root in new[] {
            @"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings",
            @"SYSTEM\CurrentControlSet\Services\bam\UserSettings" })
        {
            using var uk = Registry.LocalMachine.OpenSubKey(root);
            if (uk is null) continue;
            foreach (var sid in uk.GetSubKeyNames())
            {
                try
                {
                    using var k = uk.OpenSubKey(sid);
                    if (k is null) continue;
                    foreach (var v in k.GetValueNames())
                    {
                        // Non-binary values and names not starting with \Device\ are skipped; the
                        // file time is in the first 8 bytes.
                        if (k.GetValue(v) is not byte[] d || d.Length < 8
                            || !v.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) continue;
                        // Only the first matching device prefix is used; every branch inside
                        // breaks after it.
                        foreach (var (dev, dr) in map)
                        {
                            if (!v.StartsWith(dev + @"\", StringComparison.OrdinalIgnoreCase)) continue;
                            string path = dr + v[dev.Length..];
                            var t = FromFileTime(BitConverter.ToInt64(d, 0));
                            if (t == null) break;
                            if (u.TryGetValue(path, out var old) && t <= old) break;
                            u[path] = t.Value;
                            break;
                        }
                    }
                }
                catch { }
            }
            break;
        }
        return u;
    }

    // Prefetch: [name]-[8HEX].pf, file mtime is last execution
    static Dictionary<string, DateTime> Prefetch()
    {
        // The key is the file name before the last '-', e.g. "APP.EXE-0A1B2C3D.pf" gives
        // "APP.EXE". When names repeat, the newest write time wins. A missing or unreadable folder
        // gives an empty map.
        var u = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var fi in new DirectoryInfo(Dirs.J(Dirs.Windows, "Prefetch")).EnumerateFiles("*.pf"))
            {
                int i = fi.Name.LastIndexOf('-');
                if (i <= 0) continue;
                var name = fi.Name[..i];
                if (!u.TryGetValue(name, out var old) || fi.LastWriteTime > old) u[name] = fi.LastWriteTime;
            }
        }
        catch { }
        return u;
    }

    /// <summary>
    /// Filled by Steam as a side effect, mapping appid text to SizeOnDisk bytes. Entries are
    /// overwritten on each scan and never removed here.
    /// </summary>
    public static readonly ConcurrentDictionary<string, long> SteamSizes = new();

    // Steam games: appmanifest_<appid>.acf holds LastPlayed (unix) and exact SizeOnDisk
    static Dictionary<string, DateTime> Steam()
    {
        var u = new Dictionary<string, DateTime>();
        string? r = null;
        try { using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"); r = k?.GetValue("SteamPath")?.ToString(); }
        catch { }
        if (string.IsNullOrEmpty(r)) return u;
        // Forward slashes from the registry value are turned into backslashes before the path is
        // normalized.
        r = Path.GetFullPath(r.Replace('/', '\\'));
        var libs = new List<string> { r };
        try
        {
            var vdf = File.ReadAllText(Path.Combine(r, "steamapps", "libraryfolders.vdf"));
            // Adds each "path" entry in libraryfolders.vdf, undoing the file's doubled
            // backslashes. The Steam folder itself stays first, and repeats are removed by the
            // Distinct below.
            libs.AddRange(Regex.Matches(vdf, "\"path\"\\s+\"([^\"]+)\"").Select(m => m.Groups[1].Value.Replace(@"\\", @"\")));
        }
        catch { }
        foreach (var lib in libs.Select(l => l.TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string[] acfs;
            try { acfs = Directory.GetFiles(Path.Combine(lib, "steamapps"), "appmanifest_*.acf"); }
            catch { continue; }
            foreach (var acf in acfs)
            {
                try
                {
                    var s = File.ReadAllText(acf);
                    var appid = Regex.Match(s, @"""appid""\s+""(\d+)""");
                    var lp = Regex.Match(s, @"""LastPlayed""\s+""(\d+)""");
                    var sod = Regex.Match(s, @"""SizeOnDisk""\s+""(\d+)""");
                    // The size is recorded even when LastPlayed is missing or zero.
                    if (appid.Success && sod.Success && long.TryParse(sod.Groups[1].Value, out var bytes) && bytes > 0)
                        SteamSizes[appid.Groups[1].Value] = bytes;
                    if (!appid.Success || !lp.Success || !long.TryParse(lp.Groups[1].Value, out long ts) || ts <= 0) continue;
                    // LastPlayed is Unix seconds, converted to local time. The key is the appid
                    // text that FillLastUsed compares with the uninstall key's suffix.
                    u[appid.Groups[1].Value] = DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime;
                }
                catch { }
            }
        }
        return u;
    }

    /// <summary>
    /// A missing key, or a missing or non-integer value, counts as disabled, so access times are
    /// used only when the system is shown to keep them.
    /// </summary>
    static bool LastAccessEnabled()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem");
            // if bit 0 is clear, atime is being kept
            return k?.GetValue("NtfsDisableLastAccessUpdate") is int v && (v & 1) == 0;
        }
        catch { return false; }
    }

    // Executables under a folder, depth- and entry-limited
    static List<FileInfo> Exes(string folder, int maxDepth = 3, int maxEntries = 4000)
    {
        // Depth-first walk with an explicit stack. The root is depth 0, so folders up to three
        // levels below it are listed. The counter covers files and folders together and is checked
        // only between directories, so one large directory can run past the limit. Unreadable
        // directories are skipped.
        var result = new List<FileInfo>();
        int entries = 0;
        var stack = new Stack<(DirectoryInfo dir, int depth)>();
        stack.Push((new DirectoryInfo(folder), 0));
        while (stack.Count > 0 && entries < maxEntries)
        {
            var (dir, depth) = stack.Pop();
            try
            {
                foreach (var fsi in dir.EnumerateFileSystemInfos("*", Walk.Shallow))
                {
                    entries++;
                    if (fsi is DirectoryInfo sub)
                    {
                        if (depth < maxDepth) stack.Push((sub, depth + 1));
                    }
                    else if (fsi.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
                        result.Add((FileInfo)fsi);
                }
            }
            catch { }
        }
        return result;
    }

    /// <summary>
    /// Lets one failing source, such as a denied registry key, yield its fallback instead of
    /// stopping the whole estimate.
    /// </summary>
    static T Safe<T>(Func<T> f, T fallback)
    {
        try { return f(); } catch { return fallback; }
    }

    // Prefetch file names keep only the first 29 characters of the exe name
    static string PrefetchName(string path)
    {
        // E.g. a 35-character name keeps only its first 29 characters, uppercased.
        var name = Path.GetFileName(path).ToUpperInvariant();
        return name.Length <= 29 ? name : name[..29];
    }

    /// <summary>
    /// Whole hours since DateTime's zero tick. Two times share a bucket only within the same clock
    /// hour: 10:05 and 10:55 match, while 10:55 and 11:05 do not.
    /// </summary>
    static long HourBucket(DateTime d) => d.Ticks / TimeSpan.TicksPerHour;

    /// <summary>Estimate last use from launch history, BAM, Prefetch, Steam and file access times,
    /// filling <see cref="InstalledProgram.LastUsed"/>/<see cref="InstalledProgram.Source"/>.</summary>
    public static UsageStats FillLastUsed(List<InstalledProgram> progs, IProgress<(int done, int total, string cur)>? progress)
    {
        // UserAssist and BAM entries are limited to usage executables. UserAssist also keeps
        // Squirrel Update.exe launchers, whose paths then map to the app's folder.
        var ua = Safe(UserAssist, new Dictionary<string, DateTime>()).Where(kv => IsUsageExe(kv.Key) || IsSquirrelLauncher(kv.Key)).ToList();
        var bam = Safe(Bam, new Dictionary<string, DateTime>()).Where(kv => IsUsageExe(kv.Key)).ToList();
        var pf = Safe(Prefetch, new Dictionary<string, DateTime>());
        var steam = Safe(Steam, new Dictionary<string, DateTime>());
        bool atime = Safe(LastAccessEnabled, false);

        // Groups programs by lowercase folder key, since several uninstall entries can share one
        // folder. FolderKey is set here for the final assignment loop.
        var folders = new Dictionary<string, List<InstalledProgram>>();
        foreach (var p in progs)
        {
            if (p.Folder == null) continue;
            var key = p.Folder.TrimEnd('\\').ToLowerInvariant();
            p.FolderKey = key;
            if (!folders.TryGetValue(key, out var l)) folders[key] = l = new();
            l.Add(p);
        }
        string? FolderOfPath(string path)
        {
            var d = Path.GetDirectoryName(path.ToLowerInvariant());
            // Walks up from the file's directory to the nearest program folder, so the deepest
            // match wins. With folders c:\a and c:\a\b, a file in c:\a\b\bin maps to c:\a\b.
            while (!string.IsNullOrEmpty(d)) { if (folders.ContainsKey(d)) return d; var up = Path.GetDirectoryName(d); if (up == d) break; d = up; }
            return null;
        }

        var best = new Dictionary<string, (DateTime t, string src)>();
        // Keeps the newest time per folder with its source label; an equal or older time leaves
        // the stored entry unchanged.
        void Add(string? folder, DateTime? t, string src)
        {
            if (folder == null || t == null) return;
            if (best.TryGetValue(folder, out var b) && t <= b.t) return;
            best[folder] = (t.Value, src);
        }

        // Direct evidence of launches
        foreach (var (path, dt) in ua) Add(FolderOfPath(path), dt, "история запусков");
        foreach (var (path, dt) in bam) Add(FolderOfPath(path), dt, "BAM");

        // Per-folder executables, excluding those that belong to a nested program folder
        var folderExes = new Dictionary<string, List<FileInfo>>();
        int i = 0;
        foreach (var f in folders.Keys)
        {
            // Progress is reported before each folder scan, so done runs from 0 to total-1.
            progress?.Report((i++, folders.Count, folders[f][0].Name));
            // The FolderOfPath check drops executables that belong to a nested program folder,
            // because Exes itself descends into it.
            folderExes[f] = Exes(f).Where(x => FolderOfPath(x.FullName) == f && IsUsageExe(x.FullName)).ToList();
        }

        // Prefetch is keyed by exe name only: trust it just for names that occur once
        var prefCount = folderExes.Values.SelectMany(x => x)
            .GroupBy(x => PrefetchName(x.FullName)).ToDictionary(g => g.Key, g => g.Count());

        // atime is swept by scanners / Disk Cleanup / Defender: ignore accesses right after install
        // and accesses no later than the file's own write.
        var access = new Dictionary<string, List<DateTime>>();
        foreach (var (f, exes) in folderExes)
        {
            foreach (var fi in exes)
            {
                var pn = PrefetchName(fi.FullName);
                // Prefetch counts only when the truncated name occurs in exactly one scanned
                // executable across all folders. Two folders that both hold "game.exe" get nothing
                // from it.
                if (prefCount[pn] == 1 && pf.TryGetValue(pn, out var pt)) Add(f, pt, "Prefetch");
            }
            if (atime)
            {
                // Uses the latest install time among the folder's programs. If all are null, the
                // install filter below is skipped.
                var inst = folders[f].Max(p => p.Installed) ?? DateTime.MinValue;
                var valid = new List<DateTime>();
                foreach (var fi in exes)
                    try { var a = fi.LastAccessTime; if (inst > DateTime.MinValue && a < inst.AddDays(2)) continue;
                          if ((a - fi.LastWriteTime).TotalDays > 1) valid.Add(a); } catch { }
                // Sorted newest first, so v[0] in the burst grouping is the folder's newest
                // access.
                if (valid.Count > 0) access[f] = valid.OrderByDescending(x => x).ToList();
            }
        }

        // Hours in which many folders were last accessed at once are mass refreshes, not usage
        var bursts = access.Values.GroupBy(v => HourBucket(v[0]))
            .Where(g => g.Count() >= ATimeBurst).Select(g => g.Key).ToHashSet();
        // Counts folders whose newest access fell in a burst hour, including folders where every
        // access did.
        int burstSkipped = 0;
        foreach (var (f, ts) in access)
        {
            // Takes the newest access outside any burst hour. If all are inside, t stays default
            // and nothing is added.
            var t = ts.FirstOrDefault(x => !bursts.Contains(HourBucket(x)));
            if (t != ts[0]) burstSkipped++;
            if (t != default) Add(f, t, "доступ к файлу (≈)");
        }

        // Steam: AppId in registry key <-> appmanifest LastPlayed
        foreach (var p in progs)
        {
            // The Steam time applies to uninstall keys named "Steam App <appid>"; the text after
            // the first 10 characters is the appid.
            DateTime? last = null; string src = "";
            if (p.RegKey.StartsWith("Steam App ", StringComparison.OrdinalIgnoreCase)
                && steam.TryGetValue(p.RegKey[10..].Trim(), out var st)) { last = st; src = "Steam"; }
            // The folder estimate replaces the Steam time only when strictly newer. A shared
            // folder gets a suffix on the label because the time may come from another program in
            // it.
            if (p.FolderKey != null && best.TryGetValue(p.FolderKey, out var b) && (last == null || b.t > last))
            { last = b.t; src = b.src + (folders[p.FolderKey].Count > 1 ? " · общая папка" : ""); }
            p.LastUsed = last; p.Source = src;
            p.SharedFolder = p.FolderKey != null && folders[p.FolderKey].Count > 1;
        }
        // Lists, for each folder, the other program folders nested in it. "c:\a" lists "c:\a\b"
        // but not "c:\ab", because a backslash must follow the prefix.
        var families = folders.Keys.ToDictionary(f => f, f => folders.Keys.Where(g => g != f && g.StartsWith(f + "\\")).ToList());
        // The counts use the filtered UserAssist and BAM lists but the unfiltered Prefetch and
        // Steam maps.
        return new UsageStats(ua.Count, bam.Count, pf.Count, steam.Count, atime, burstSkipped, Safety.IsAdmin, families);
    }

    // ---- uninstall ----------------------------------------------------------

    public static (string? Exe, string? Args) SplitCommand(string cmd)
    {
        cmd = cmd.Trim();
        if (cmd.StartsWith('"'))
        {
            int e = cmd.IndexOf('"', 1);
            if (e > 0) return (cmd.Substring(1, e - 1), cmd[(e + 1)..].Trim());
        }
        int i = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (i >= 0) return (cmd.Substring(0, i + 4), cmd[(i + 4)..].Trim());
        int sp = cmd.IndexOf(' ');
        // With no space at all, the whole command is the program and the arguments are empty.
        return sp >= 0 ? (cmd.Substring(0, sp), cmd[(sp + 1)..]) : (cmd, "");
    }

    public static bool RunUninstaller(string cmd)
    {
        // Variables are expanded before splitting, so a quoted %ProgramFiles% path resolves to a
        // real file.
        cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
        var (exe, args) = SplitCommand(cmd);
        // msiexec /I {product} would repair/reinstall: switch it to /X
        if (Path.GetFileName(exe)!.ToLowerInvariant() is "msiexec" or "msiexec.exe")
        {
            // A /I or -I switch followed, spaces allowed, by a brace becomes /X, and any space
            // before it is kept: "/I{id}" becomes "/X{id}". Other switches are untouched.
            args = Regex.Replace(args!, @"(^|\s)[/-]i(?=\s*\{)", "$1/X", RegexOptions.IgnoreCase);
        }
        try
        {
            // True only means the process started, not that the uninstall finished.
            Process.Start(new ProcessStartInfo(exe!, args!) { UseShellExecute = true });
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 740 || ex.NativeErrorCode == 1223)
        {
            // Error 740 leads to a retry through Shell.RunElevated, whose result is returned. 1223
            // returns false, and any other exception reaches the caller.
            return ex.NativeErrorCode == 740 && Shell.RunElevated(exe, args, false);
        }
    }
}
