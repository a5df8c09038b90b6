/*
 * Windows API calls the scanners and cleaners need: the recycle bin, deletion at reboot, the
 * process list with paths, command lines and times, device-to-drive names, Authenticode checks
 * through WinVerifyTrust (embedded signature first, then the system catalogs) and the AMSI entry
 * points. Everything here runs on Windows only.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Metla.Core;

public static class Native
{
    // ---------- корзина и удаление при перезагрузке ----------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHFileOperation(ref SHFILEOPSTRUCT op);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHQueryRecycleBin(string? root, ref SHQUERYRBINFO info);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHEmptyRecycleBin(nint hwnd, string? root, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool MoveFileEx(string from, string? to, uint flags);

    /// <summary>Отправляет пути в корзину одной операцией, без вопросов и окон.</summary>
    public static void SendToRecycleBin(IEnumerable<string> paths)
    {
        var from = string.Concat(paths.Select(p => p + "\0")) + "\0";
        if (from.Length <= 1) return;
        var op = new SHFILEOPSTRUCT
        {
            wFunc = 3,                                    // FO_DELETE
            pFrom = from,
            fFlags = 0x0040 | 0x0010 | 0x0004 | 0x0400,  // ALLOWUNDO | NOCONFIRMATION | SILENT | NOERRORUI
        };
        SHFileOperation(ref op);
    }

    /// <summary>Размер и число элементов во всех корзинах.</summary>
    public static (long size, long count) RecycleBinInfo()
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        return SHQueryRecycleBin(null, ref info) == 0 ? (info.i64Size, info.i64NumItems) : (0, 0);
    }

    public static void EmptyRecycleBin() => SHEmptyRecycleBin(0, null, 0x1 | 0x2 | 0x4); // без вопроса, прогресса и звука

    /// <summary>Удалит файл при следующей загрузке; нужны права администратора.</summary>
    public static bool DeleteOnReboot(string path) => MoveFileEx(path, null, 0x4); // MOVEFILE_DELAY_UNTIL_REBOOT

    // ---------- процессы ----------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PROCESSENTRY32W
    {
        public int dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public int th32ModuleID, cntThreads, th32ParentProcessID, pcPriClassBase, dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    const uint QueryLimited = 0x1000; // PROCESS_QUERY_LIMITED_INFORMATION

    [DllImport("kernel32.dll", SetLastError = true)] static extern nint CreateToolhelp32Snapshot(uint flags, int pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32FirstW(nint snap, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32NextW(nint snap, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll")] static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageNameW(nint h, int flags, StringBuilder name, ref int size);
    [DllImport("psapi.dll", CharSet = CharSet.Unicode)] static extern int GetProcessImageFileNameW(nint h, StringBuilder name, int size);
    [DllImport("kernel32.dll")] static extern bool GetProcessTimes(nint h, out long created, out long exited, out long kernel, out long user);
    [DllImport("ntdll.dll")] static extern int NtQueryInformationProcess(nint h, int cls, nint buf, int len, out int ret);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern int QueryDosDeviceW(string name, StringBuilder target, int size);

    /// <summary>Все процессы: PID, родитель, имя exe.</summary>
    public static List<(int pid, int parent, string name)> ProcessSnapshot()
    {
        var list = new List<(int, int, string)>();
        nint snap = CreateToolhelp32Snapshot(0x2, 0); // TH32CS_SNAPPROCESS
        if (snap == -1) return list;
        try
        {
            var e = new PROCESSENTRY32W { dwSize = Marshal.SizeOf<PROCESSENTRY32W>() };
            for (bool ok = Process32FirstW(snap, ref e); ok; ok = Process32NextW(snap, ref e))
                list.Add((e.th32ProcessID, e.th32ParentProcessID, e.szExeFile));
        }
        finally { CloseHandle(snap); }
        return list;
    }

    static T WithProcess<T>(int pid, Func<nint, T> read, T none)
    {
        nint h = OpenProcess(QueryLimited, false, pid);
        if (h == 0) return none;
        try { return read(h); } finally { CloseHandle(h); }
    }

    static string? FullPath(nint h)
    {
        var sb = new StringBuilder(1024);
        int n = sb.Capacity;
        return QueryFullProcessImageNameW(h, 0, sb, ref n) ? sb.ToString(0, n) : null;
    }

    /// <summary>Полный путь к exe процесса или null, если доступа нет.</summary>
    public static string? ProcessPath(int pid) => WithProcess(pid, FullPath, null);

    /// <summary>Путь из имени устройства (\Device\HarddiskVolumeN\…), переведённый в букву диска.</summary>
    public static string? ProcessImageName(int pid, Dictionary<string, string> devices) => WithProcess(pid, h =>
    {
        var sb = new StringBuilder(1024);
        int n = GetProcessImageFileNameW(h, sb, sb.Capacity);
        if (n <= 0) return null;
        string dev = sb.ToString(0, n);
        foreach (var (prefix, drive) in devices)
            if (dev.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase)) return drive + dev[prefix.Length..];
        return null;
    }, null);

    /// <summary>Путь, командная строка и время запуска (FILETIME, 0 — неизвестно).</summary>
    public static (string? path, string? cmd, long created) ProcessDetails(int pid) => WithProcess(pid, h =>
    {
        long created = GetProcessTimes(h, out long c, out _, out _, out _) ? c : 0;
        return (FullPath(h), CommandLine(h), created);
    }, ((string?)null, (string?)null, 0L));

    static string? CommandLine(nint h)
    {
        // ProcessCommandLineInformation (60) returns a UNICODE_STRING followed by its text.
        NtQueryInformationProcess(h, 60, 0, 0, out int len);
        if (len <= 0) return null;
        nint buf = Marshal.AllocHGlobal(len);
        try
        {
            if (NtQueryInformationProcess(h, 60, buf, len, out _) != 0) return null;
            int bytes = (ushort)Marshal.ReadInt16(buf);
            nint text = Marshal.ReadIntPtr(buf, nint.Size);
            return text == 0 ? null : Marshal.PtrToStringUni(text, bytes / 2);
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>Время ядра, пользователя (сотни наносекунд) и запуска (FILETIME).</summary>
    public static (long kernel, long user, long created)? ProcessCpuTimes(int pid) => WithProcess<(long, long, long)?>(pid,
        h => GetProcessTimes(h, out long c, out _, out long k, out long u) ? (k, u, c) : null, null);

    /// <summary>Имя устройства → буква диска: "\Device\HarddiskVolume3" → "C:".</summary>
    public static Dictionary<string, string> DeviceMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var drive in Environment.GetLogicalDrives())
        {
            var letter = drive.TrimEnd('\\');
            var sb = new StringBuilder(1024);
            if (QueryDosDeviceW(letter, sb, sb.Capacity) > 0) map[sb.ToString()] = letter;
        }
        return map;
    }

    // ---------- цифровые подписи ----------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO { public int cbStruct; public string pcwszFilePath; public nint hFile; public nint pgKnownSubject; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_CATALOG_INFO
    {
        public int cbStruct, dwCatalogVersion;
        public string pcwszCatalogFilePath, pcwszMemberTag, pcwszMemberFilePath;
        public nint hMemberFile, pbCalculatedFileHash;
        public int cbCalculatedFileHash;
        public nint pcCatalogContext, hCatAdmin;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
    {
        public int cbStruct;
        public nint pPolicyCallbackData, pSIPClientData;
        public int dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public nint pInfo;
        public int dwStateAction;
        public nint hWVTStateData, pwszURLReference;
        public int dwProvFlags, dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CATALOG_INFO { public int cbStruct; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile; }

    static readonly Guid VerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll")] static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)] static extern bool CryptCATAdminAcquireContext2(out nint admin, nint subsystem, string algorithm, nint policy, int flags);
    [DllImport("wintrust.dll")] static extern bool CryptCATAdminReleaseContext(nint admin, int flags);
    [DllImport("wintrust.dll")] static extern bool CryptCATAdminCalcHashFromFileHandle2(nint admin, SafeHandle file, ref int size, byte[]? hash, int flags);
    [DllImport("wintrust.dll")] static extern nint CryptCATAdminEnumCatalogFromHash(nint admin, byte[] hash, int size, int flags, nint prev);
    [DllImport("wintrust.dll")] static extern bool CryptCATAdminReleaseCatalogContext(nint admin, nint info, int flags);
    [DllImport("wintrust.dll")] static extern bool CryptCATCatalogInfoFromContext(nint info, ref CATALOG_INFO ci, int flags);

    static int Verify(int choice, nint info)
    {
        var data = new WINTRUST_DATA
        {
            cbStruct = Marshal.SizeOf<WINTRUST_DATA>(), dwUIChoice = 2, fdwRevocationChecks = 0,
            dwUnionChoice = choice, pInfo = info, dwStateAction = 1, dwProvFlags = 0x1000, // WTD_CACHE_ONLY_URL_RETRIEVAL
        };
        var action = VerifyV2;
        int r = WinVerifyTrust(-1, ref action, ref data);
        data.dwStateAction = 2; // WTD_STATEACTION_CLOSE
        WinVerifyTrust(-1, ref action, ref data);
        return r;
    }

    static int VerifyEmbedded(string path)
    {
        var fi = new WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        nint p = Marshal.AllocHGlobal(fi.cbStruct);
        try { Marshal.StructureToPtr(fi, p, false); return Verify(1, p); }
        finally { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(p); Marshal.FreeHGlobal(p); }
    }

    /// <summary>Каталог Windows, в котором записан хэш файла, и результат его проверки.</summary>
    static (string? catalog, int result) VerifyCatalog(string path)
    {
        // Catalogs of current Windows versions are keyed by SHA-256.
        if (!CryptCATAdminAcquireContext2(out nint admin, 0, "SHA256", 0, 0)) return (null, -1);
        try
        {
            byte[] hash;
            using (var fs = File.OpenRead(path))
            {
                int size = 0;
                CryptCATAdminCalcHashFromFileHandle2(admin, fs.SafeFileHandle, ref size, null, 0);
                hash = new byte[size];
                if (size == 0 || !CryptCATAdminCalcHashFromFileHandle2(admin, fs.SafeFileHandle, ref size, hash, 0)) return (null, -1);
            }
            nint ctx = CryptCATAdminEnumCatalogFromHash(admin, hash, hash.Length, 0, 0);
            if (ctx == 0) return (null, -1);
            try
            {
                var ci = new CATALOG_INFO { cbStruct = Marshal.SizeOf<CATALOG_INFO>() };
                if (!CryptCATCatalogInfoFromContext(ctx, ref ci, 0)) return (null, -1);
                var wc = new WINTRUST_CATALOG_INFO
                {
                    cbStruct = Marshal.SizeOf<WINTRUST_CATALOG_INFO>(), pcwszCatalogFilePath = ci.wszCatalogFile,
                    pcwszMemberTag = Convert.ToHexString(hash), pcwszMemberFilePath = path, hCatAdmin = admin,
                };
                nint p = Marshal.AllocHGlobal(wc.cbStruct);
                try { Marshal.StructureToPtr(wc, p, false); return (ci.wszCatalogFile, Verify(2, p)); }
                finally { Marshal.DestroyStructure<WINTRUST_CATALOG_INFO>(p); Marshal.FreeHGlobal(p); }
            }
            finally { CryptCATAdminReleaseCatalogContext(admin, ctx, 0); }
        }
        catch { return (null, -1); }
        finally { CryptCATAdminReleaseContext(admin, 0); }
    }

    static string SignerOf(string signedFile)
    {
#pragma warning disable SYSLIB0057
        try { return new X509Certificate2(X509Certificate.CreateFromSignedFile(signedFile)).GetNameInfo(X509NameType.SimpleName, false); }
#pragma warning restore SYSLIB0057
        catch { return ""; }
    }

    /// <summary>Проверка подписи файла: своей или через каталог Windows.</summary>
    public static SignatureInfo VerifySignature(string path)
    {
        if (!File.Exists(path)) return SignatureInfo.None;
        uint r = (uint)VerifyEmbedded(path);
        switch (r)
        {
            case 0: return new SignatureInfo(SignatureState.Valid, SignerOf(path));
            case 0x800B0101: return new SignatureInfo(SignatureState.Expired, SignerOf(path));         // CERT_E_EXPIRED
            case 0x80096010 or 0x80096004: return new SignatureInfo(SignatureState.Invalid, SignerOf(path)); // BAD_DIGEST, CERT_SIGNATURE
            case 0x800B0100 or 0x800B0003:                                                               // NOSIGNATURE, SUBJECT_FORM_UNKNOWN
                var (cat, cr) = VerifyCatalog(path);
                return cat is not null && cr == 0 ? new SignatureInfo(SignatureState.CatalogValid, SignerOf(cat)) : SignatureInfo.None;
            default: return new SignatureInfo(SignatureState.Untrusted, SignerOf(path));
        }
    }

    public static bool HasValidSignature(string path) => VerifySignature(path).IsValid;

    // ---------- AMSI ----------

    [DllImport("amsi.dll", CharSet = CharSet.Unicode)] public static extern int AmsiInitialize(string appName, out nint context);
    [DllImport("amsi.dll")] public static extern void AmsiUninitialize(nint context);
    [DllImport("amsi.dll")] public static extern int AmsiOpenSession(nint context, out nint session);
    [DllImport("amsi.dll")] public static extern void AmsiCloseSession(nint context, nint session);
    [DllImport("amsi.dll", CharSet = CharSet.Unicode)]
    public static extern int AmsiScanBuffer(nint context, byte[] buffer, uint length, string contentName, nint session, out int result);
}
