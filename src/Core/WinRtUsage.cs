/*
 * Holds the WinRT interop pieces used to reach packaged-app data through COM: four GUIDs, combase
 * imports for activation factories and HSTRINGs, a vtable accessor and an HRESULT check. Str turns
 * a returned HSTRING into a managed string and deletes it.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Metla.Core;

/// <summary>Доступ к данным приложений из пакетов (UWP/MSIX) — WinRT через COM.</summary>
internal static class WinRtUsage
{
    static readonly Guid IidStatics = new("5074F851-950D-4165-9C15-365619481EEA");
    static readonly Guid IidProfile3 = new("578C2528-4CD9-4161-8045-201CFD5B115C");
    static readonly Guid IidUsage = new("F769B039-ECA2-45EB-ADE1-B0368B756C49");
    static readonly Guid IidAsyncInfo = new("00000036-0000-0000-C000-000000000046");

    [DllImport("combase.dll")] static extern int RoGetActivationFactory(nint classId, ref Guid iid, out nint factory);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)] static extern int WindowsCreateString(string src, int len, out nint hstr);
    [DllImport("combase.dll")] static extern int WindowsDeleteString(nint hstr);
    [DllImport("combase.dll")] static extern unsafe char* WindowsGetStringRawBuffer(nint hstr, out uint len);
    /// <summary>
    /// Reads the first pointer of a COM object, its vtable, so methods can be called by slot index.
    /// </summary>
    static unsafe void** V(nint p) => *(void***)p;
    /// <summary>
    /// Negative HRESULTs are failures and become exceptions; zero and positive codes pass.
    /// </summary>
    static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }

    /// <summary>
    /// Takes ownership of the handle: it is deleted here, so callers must not delete or reuse it.
    /// </summary>
    static unsafe string Str(nint h)
    {
        // A zero HSTRING is WinRT's empty string and has nothing to delete.
        if (h == nint.Zero) return "";
        uint len;
        // The characters are copied before deleting, because the raw buffer belongs to the
        // HSTRING.
        var s = new string(WindowsGetStringRawBuffer(h, out len), 0, (int)len);
        WindowsDeleteString(h);
        return s;
    }

    /// <summary>Любое состояние роуминга и общей сети: NetworkUsageStates { Any, Any }.</summary>
    [StructLayout(LayoutKind.Sequential)] struct UsageStates { public int Roaming, Shared; }

    /// <summary>
    /// Traffic per app between start and end over every connection profile, through
    /// IConnectionProfile3.GetAttributedNetworkUsageAsync. Must run on an MTA thread; the async
    /// operation is polled until it leaves the Started state. A profile that fails is skipped and
    /// its error is reported only if no profile answered.
    /// </summary>
    public static unsafe List<AppUsage> Query(DateTimeOffset start, DateTimeOffset end, out string? error)
    {
        var list = new List<AppUsage>();
        error = null;
        const string cls = "Windows.Networking.Connectivity.NetworkInformation";
        Check(WindowsCreateString(cls, cls.Length, out nint name));
        nint statics, profiles;
        try { var iid = IidStatics; Check(RoGetActivationFactory(name, ref iid, out statics)); }
        finally { WindowsDeleteString(name); }
        try { Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)V(statics)[6])(statics, &profiles)); }
        finally { Marshal.Release(statics); }
        bool answered = false;
        try
        {
            uint count;
            Check(((delegate* unmanaged[Stdcall]<nint, uint*, int>)V(profiles)[7])(profiles, &count));
            for (uint i = 0; i < count; i++)
            {
                nint profile;
                if (((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)V(profiles)[6])(profiles, i, &profile) < 0) continue;
                try { ReadProfile(profile, start, end, list); answered = true; }
                catch (Exception ex) { error = ex.Message; }
                finally { Marshal.Release(profile); }
            }
        }
        finally { Marshal.Release(profiles); }
        if (answered) error = null;
        return list;
    }

    static unsafe void ReadProfile(nint profile, DateTimeOffset start, DateTimeOffset end, List<AppUsage> list)
    {
        var iid = IidProfile3;
        Check(Marshal.QueryInterface(profile, in iid, out nint p3));
        nint op;
        try
        {
            Check(((delegate* unmanaged[Stdcall]<nint, long, long, UsageStates, nint*, int>)V(p3)[6])(
                p3, start.UtcDateTime.ToFileTimeUtc(), end.UtcDateTime.ToFileTimeUtc(), default, &op));
        }
        finally { Marshal.Release(p3); }
        try
        {
            var iidInfo = IidAsyncInfo;
            Check(Marshal.QueryInterface(op, in iidInfo, out nint info));
            try
            {
                int status;
                while (true)
                {
                    Check(((delegate* unmanaged[Stdcall]<nint, int*, int>)V(info)[7])(info, &status));
                    if (status != 0) break;
                    Thread.Sleep(20);
                }
                if (status != 1)
                {
                    int hr = 0;
                    ((delegate* unmanaged[Stdcall]<nint, int*, int>)V(info)[8])(info, &hr);
                    Check(hr < 0 ? hr : unchecked((int)0x80004004)); // E_ABORT for a cancelled operation
                }
            }
            finally { Marshal.Release(info); }

            nint vec;
            Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)V(op)[8])(op, &vec));
            try
            {
                uint n;
                Check(((delegate* unmanaged[Stdcall]<nint, uint*, int>)V(vec)[7])(vec, &n));
                for (uint i = 0; i < n; i++)
                {
                    nint u;
                    if (((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)V(vec)[6])(vec, i, &u) < 0) continue;
                    try
                    {
                        var iidUsage = IidUsage;
                        Check(Marshal.QueryInterface(u, in iidUsage, out nint usage));
                        try
                        {
                            ulong sent, recv;
                            nint id, nm;
                            Check(((delegate* unmanaged[Stdcall]<nint, ulong*, int>)V(usage)[6])(usage, &sent));
                            Check(((delegate* unmanaged[Stdcall]<nint, ulong*, int>)V(usage)[7])(usage, &recv));
                            Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)V(usage)[8])(usage, &id));
                            string idText = Str(id);
                            Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)V(usage)[9])(usage, &nm));
                            list.Add(new AppUsage(idText, Str(nm), (long)sent, (long)recv));
                        }
                        finally { Marshal.Release(usage); }
                    }
                    finally { Marshal.Release(u); }
                }
            }
            finally { Marshal.Release(vec); }
        }
        finally { Marshal.Release(op); }
    }
}
