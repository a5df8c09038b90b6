/*
 * Counts network bytes per process while the program runs, using a real-time ETW session. Start
 * needs admin rights; it creates the session (stopping a leftover one with the same name), enables
 * the provider, opens the trace with an unmanaged callback and runs ProcessTrace on a background
 * thread. OnEvent reaches the instance through the static _current, keeps only send and receive
 * events, and adds their sizes to _bytes, which Totals snapshots. Dispose, also hooked to
 * ProcessExit, stops the session, closes the trace, waits for the thread and frees the logger
 * name.
 */
using System.Runtime.InteropServices;

namespace Metla.Core;

/// <summary>Сетевые байты по процессам — ETW-сессия с провайдером Microsoft-Windows-Kernel-Network.
/// Свой непрерывный хронометраж: не «из прошлого», считается только пока Метла запущена.</summary>
public sealed class EtwNetwork : IDisposable
{
    const string SessionName = "Metla-Network";
    /// <summary>Ключевые слова провайдера: IPv4 (0x10) и IPv6 (0x20).</summary>
    const ulong KernelNetworkFlag = 0x10ul | 0x20ul;

    /// <summary>Провайдер логирования событий ядра для сетевого стека (вшит в систему).</summary>
    static readonly Guid Provider = new("7DD42A49-5329-4832-8DFD-43D979153A88");

    /// <summary>
    /// The unmanaged callback gets no instance context, so events go to whichever instance set this
    /// last.
    /// </summary>
    static EtwNetwork? _current;

    ulong _session;
    /// <summary>
    /// MaxValue is the handle OpenTraceW returns on failure; Start and Dispose both test for it.
    /// </summary>
    ulong _trace = ulong.MaxValue;
    Thread? _thread;
    nint _loggerName;
    bool _running;

    /// <summary>Свариантные байты по PID: [0] отправлено, [1] получено — атомарно, из потока событий.</summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<int, long[]> _bytes = new();

    /// <summary>
    /// Message of the last failed Start; stays empty while Start succeeds.
    /// </summary>
    public string Error { get; private set; } = "";
    public bool Running => _running;

    /// <summary>Запуск сессии трассировки с EVENT_TRACE_PROPERTIES.</summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int StartTraceW(out ulong handle, string name, nint props);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int ControlTraceW(ulong handle, string name, nint props, uint code);

    [DllImport("advapi32.dll")]
    static extern int EnableTraceEx2(ulong handle, ref Guid provider, uint control, byte level, ulong any, ulong all, uint timeout, nint parameters);

    /// <summary>Сессия на диск не пишет — события идут в реальном времени.</summary>
    const int PropsSize = 120;
    /// <summary>
    /// Room after the properties block for the session name, located through LoggerNameOffset; the
    /// buffer is 2168 bytes.
    /// </summary>
    const int NameBytes = 2048;

    /// <summary>
    /// Returns a zeroed native block the caller must release with NativeMemory.Free; the offsets
    /// follow the 64-bit EVENT_TRACE_PROPERTIES layout.
    /// </summary>
    static unsafe nint Props()
    {
        var p = (nint)NativeMemory.AllocZeroed((nuint)(PropsSize + NameBytes));
        Marshal.WriteInt32(p, 0, PropsSize + NameBytes);           // Wnode.BufferSize
        Marshal.WriteInt32(p, 40, 1);                              // Wnode.ClientContext — часы QPC
        Marshal.WriteInt32(p, 44, 0x00020000);                     // Wnode.Flags — WNODE_FLAG_TRACED_GUID
        Marshal.WriteInt32(p, 48, 64);                             // BufferSize, КБ
        Marshal.WriteInt32(p, 64, 256);                            // LogFileMode — EVENT_TRACE_REAL_TIME_MODE
        Marshal.WriteInt32(p, 68, 1);                              // FlushTimer, с
        Marshal.WriteInt32(p, 116, PropsSize);                     // LoggerNameOffset
        return p;
    }

    /// <summary>
    /// Stops by name with a zero handle and control code 1, so it also stops a session left by
    /// another run; the result is ignored.
    /// </summary>
    static unsafe void StopSession()
    {
        var props = Props();
        try { ControlTraceW(0, SessionName, props, 1); /* STOP */ }
        finally { NativeMemory.Free((void*)props); }
    }

    [DllImport("advapi32.dll", SetLastError = true)] static extern ulong OpenTraceW(nint logfile);
    [DllImport("advapi32.dll")] static extern unsafe int ProcessTrace(ulong* handles, uint count, nint start, nint end);
    [DllImport("advapi32.dll")] static extern int CloseTrace(ulong handle);

    /// <summary>
    /// Returns true at once if already running; every failure sets Error and returns false.
    /// </summary>
    public unsafe bool Start()
    {
        if (_running) return true;
        if (!Safety.IsAdmin) { Error = Loc.T("Перезапустите Метлу от администратора"); return false; }

        try
        {
            // A session stopped from outside leaves its trace open; it is closed before a restart.
            if (_trace != ulong.MaxValue) { CloseTrace(_trace); _trace = ulong.MaxValue; }
            // Старая сессия оставалась бы до перезагрузки — останавливаем, если осталась.
            var props = Props();
            int rc;
            try
            {
                rc = StartTraceW(out _session, SessionName, props);
                // The retry happens once; if it fails too, that code is reported below.
                if (rc == 183) // ERROR_ALREADY_EXISTS
                {
                    StopSession();
                    rc = StartTraceW(out _session, SessionName, props);
                }
            }
            finally { NativeMemory.Free((void*)props); }
            if (rc != 0) { Error = $"StartTrace: {rc}"; return false; }

            // A static readonly field cannot be passed by ref, so a local copy is used.
            var g = Provider;
            rc = EnableTraceEx2(_session, ref g, 1 /* EVENT_CONTROL_CODE_ENABLE_PROVIDER */,
                4 /* TRACE_LEVEL_INFORMATION */, KernelNetworkFlag, 0, 0, 0);
            if (rc != 0)
            {
                Error = $"EnableTraceEx2: {rc}"; StopSession(); return false;
            }

            // Set before OpenTrace so the first callbacks already find this instance.
            _current = this;
            if (_loggerName != nint.Zero) Marshal.FreeHGlobal(_loggerName);
            _loggerName = Marshal.StringToHGlobalUni(SessionName);

            // A 448-byte EVENT_TRACE_LOGFILEW: offset 8 is LoggerName, 28 the mode and 424 the
            // record callback; it is freed right after OpenTraceW.
            var logfile = (nint)NativeMemory.AllocZeroed(448);
            Marshal.WriteIntPtr(logfile, 8, _loggerName);
            // PROCESS_TRACE_MODE_REAL_TIME (0x100) | PROCESS_TRACE_MODE_EVENT_RECORD (0x10000000)
            Marshal.WriteInt32(logfile, 28, unchecked((int)0x10000100));
            Marshal.WriteIntPtr(logfile, 424, (nint)(delegate* unmanaged<nint, void>)&OnEvent);
            try { _trace = OpenTraceW(logfile); }
            finally { NativeMemory.Free((void*)logfile); }
            if (_trace == ulong.MaxValue)
            { Error = $"OpenTrace: {Marshal.GetLastWin32Error()}"; StopSession(); return false; }

            _running = true;
            // ProcessTrace blocks until the session stops or the trace is closed, then the flag
            // clears.
            _thread = new Thread(() =>
            {
                var h = _trace;
                try { ProcessTrace(&h, 1, nint.Zero, nint.Zero); } catch { /* сессию остановили снаружи */ }
                _running = false;
            })
            { IsBackground = true, Name = "Metla ETW" };
            _thread.Start();
            // Stops the session at process exit if Dispose was not called; subscribed once across restarts.
            AppDomain.CurrentDomain.ProcessExit -= OnExit;
            AppDomain.CurrentDomain.ProcessExit += OnExit;
            return true;
        }
        catch (Exception e) { Error = e.Message; return false; }
    }

    [UnmanagedCallersOnly]
    static unsafe void OnEvent(nint rec)
    {
        var self = _current;
        if (self is null) return;

        // Kernel-Network uses paired IDs per protocol and address family; only these eight are
        // counted.
        var id = *(ushort*)(rec + 40); // EVENT_RECORD.EventHeader.EventDescriptor.Id
        int dir;
        switch (id)
        {
            case 10 or 26 or 42 or 58: dir = 0; break; // отправлено
            case 11 or 27 or 43 or 59: dir = 1; break; // получено
            default: return;
        }

        // UserDataLength at offset 86 and UserData at 96; the payload must hold PID and size, 8
        // bytes.
        var dataLen = *(ushort*)(rec + 86);
        if (dataLen < 8) return;

        var data = *(nint*)(rec + 96);
        // Example: event 11 with PID 1234 and size 1500 adds 1500 to _bytes[1234][1].
        var pid = *(int*)data;
        var size = *(int*)(data + 4);
        if (pid <= 0 || size <= 0) return;

        // Concurrent GetOrAdd may build a spare array, but only one is stored, and Interlocked
        // keeps sums exact.
        Interlocked.Add(ref self._bytes.GetOrAdd(pid, _ => new long[2])[dir], size);
    }

    /// <summary>
    /// Each counter is read atomically, but a pair can straddle an event, and entries are never
    /// removed.
    /// </summary>
    public Dictionary<int, (long sent, long recv)> Totals() =>
        _bytes.ToDictionary(kv => kv.Key, kv => (Interlocked.Read(ref kv.Value[0]), Interlocked.Read(ref kv.Value[1])));

    public void Dispose()
    {
        AppDomain.CurrentDomain.ProcessExit -= OnExit;
        // Stopping the session first makes ProcessTrace return so the thread can finish.
        if (_session != 0 || _running) { try { StopSession(); } catch { } }
        if (_trace != ulong.MaxValue) { try { CloseTrace(_trace); } catch { } _trace = ulong.MaxValue; }
        // Waits at most two seconds; the logger name is freed only after this.
        _thread?.Join(2000);
        _thread = null;
        _session = 0;
        _running = false;
        // Clears the static only if a newer instance has not replaced it.
        if (ReferenceEquals(_current, this)) _current = null;
        if (_loggerName != nint.Zero) { Marshal.FreeHGlobal(_loggerName); _loggerName = nint.Zero; }
    }

    void OnExit(object? s, EventArgs e) => Dispose();
}
