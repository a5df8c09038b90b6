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
}
