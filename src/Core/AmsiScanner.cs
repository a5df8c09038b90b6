/*
 * Wraps an AMSI context that is opened once in the constructor and released in Dispose, and scans
 * whole files or chosen zip entries, with one short session per buffer. IsMalicious first looks in
 * a process-wide cache keyed by path without regard to case. On a miss it reads the file through
 * ScanWhole into a pooled buffer and hands it to ScanBuffer. ScanZip reads risky entries under
 * entry, total and count limits and stops at the first detection.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace Metla.Core;

// Сканирование через интерфейс Microsoft Antimalware Scan Interface (amsi.dll).
// Проверяет буфер теми же провайдерами, что и Defender.
internal sealed class AmsiScanner : IDisposable
{
    private nint _ctx;
    // Файл сканируется целиком, чтобы угроза в конце файла тоже увиделась.
    // Кэш по (путь, размер, дата) не даёт это дорого.
    private const int MaxBytes = 64 * 1024 * 1024;
    public const long MaxFileBytes = 64L * 1024 * 1024;
    private const long CacheTtlMs = 12L * 3600 * 1000;
    // (размер, дата, решение, когда) — решение живёт не дольше CacheTtlMs.
    private static readonly ConcurrentDictionary<string, (long, long, bool, long)>
        _cache = new(StringComparer.OrdinalIgnoreCase);

    public bool Available { get; }

    public AmsiScanner()
    {
        try
        {
            // Available needs both a zero return code and a non-zero handle. Every public scan
            // method checks it first.
            Available = Native.AmsiInitialize("Metla", out _ctx) == 0 && _ctx != 0;
        }
        catch { Available = false; } // нет amsi.dll
    }

    // true — угроза; false — чисто; null — проверить нельзя (ошибка/лимит).
    public bool? IsMalicious(string path)
    {
        if (!Available) return null;
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length == 0 || fi.Length > MaxFileBytes) return null;
            long size = fi.Length, ticks = fi.LastWriteTimeUtc.Ticks;
            // Example: a file scanned at tick T is answered from the cache until T plus 43,200,000
            // ms, as long as its size and last-write ticks still match. A write that changes
            // either value forces a rescan.
            if (_cache.TryGetValue(path, out var c) && c.Item1 == size && c.Item2 == ticks && Environment.TickCount64 - c.Item4 < CacheTtlMs)
                return c.Item3;
            var r = ScanWhole(path);
            if (r != null) _cache[path] = (size, ticks, r.Value, Environment.TickCount64);
            return r;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    // Файл целиком (до MaxFileBytes) — в буфер из пула.
    private bool? ScanWhole(string path)
    {
        byte[]? buf = null;
        try
        {
            int got = 0;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                // The length is capped again because the file may have grown since IsMalicious
                // checked it. Math.Max keeps the size passed to Rent at 1 or more.
                int need = (int)Math.Min(fs.Length, MaxFileBytes);
                buf = System.Buffers.ArrayPool<byte>.Shared.Rent(Math.Max(1, need));
                while (got < need)
                {
                    int n = fs.Read(buf, got, need - got);
                    // Other writers are allowed, so the file can shrink during the read. In that
                    // case got ends below need, and only got bytes are scanned.
                    if (n <= 0) break;
                    got += n;
                }
            }
            return ScanBuffer(buf, got, path);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        finally { if (buf != null) System.Buffers.ArrayPool<byte>.Shared.Return(buf); }
    }

    public bool? ScanBuffer(byte[] data, int length, string name)
    {
        if (!Available || length <= 0) return null;
        // Each buffer gets its own session, which the finally block closes even when the scan call
        // fails.
        if (Native.AmsiOpenSession(_ctx, out nint s) != 0) return null;
        try
        {
            if (Native.AmsiScanBuffer(_ctx, data, (uint)length, name, s, out int result) != 0) return null;
            return result >= 32768; // AMSI_RESULT_DETECTED
        }
        finally { Native.AmsiCloseSession(_ctx, s); }
    }

    // Проверяет рискованные по имени элементы zip-архива; возвращает имя первого найденного вредоноса.
    public string? ScanZip(string path, CancellationToken ct)
    {
        if (!Available) return null;
        try
        {
            using var zip = ZipFile.OpenRead(path);
            int count = 0;
            long budget = (long)MaxBytes * 2; // 128 МБ декомпрессии на архив
            foreach (var e in zip.Entries)
            {
                if (ct.IsCancellationRequested || count >= 300) break;
                // Empty entries, entries over 32 MB and names that IsRiskyName rejects are skipped
                // without charging the budget.
                if (e.Length <= 0 || e.Length > MaxBytes / 2 || !Protection.IsRiskyName(e.Name)) continue;
                // The budget is charged by declared size before reading. For example, five 30 MB
                // entries would need 150 MB, so the fifth drives the budget below zero and
                // scanning stops.
                budget -= e.Length;
                if (budget < 0) break;
                count++;
                var data = new byte[e.Length];
                using var s = e.Open();
                int got = 0, n;
                while (got < data.Length && (n = s.Read(data, got, data.Length - got)) > 0) got += n;
                // The name given to AMSI joins the archive path and the entry path with a
                // backslash.
                var r = ScanBuffer(data, got, path + "\\" + e.FullName);
                if (r == true) return e.FullName;
            }
        }
        catch { }
        return null;
    }

    public void Dispose()
    {
        if (_ctx != nint.Zero) { Native.AmsiUninitialize(_ctx); _ctx = nint.Zero; }
    }
}
