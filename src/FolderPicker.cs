/*
 * Shows the Windows shell folder-selection dialog through COM and returns the chosen folder's
 * file-system path, or null when the user cancels or anything fails. Pick creates the dialog, adds
 * the folder-only flags to its default options, attaches it to the owner window and reads the
 * selected item back through the two nested COM interfaces.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Metla;

/// <summary>
/// Родной выбор папки в стиле Windows (диалог IFileDialog).
/// </summary>
internal static partial class FolderPicker
{
    public static string? Pick(Window? owner, string title)
    {
        try
        {
            var dialog = (IFileDialog)new FileOpenDialogRcw();
            // The current options are read first and OR-ed with the new flags, so the dialog's
            // defaults stay in effect.
            dialog.GetOptions(out uint opts);
            dialog.SetOptions(opts | 0x20 /* FOS_PICKFOLDERS */ | 0x40 /* FOS_FORCEFILESYSTEM */);
            dialog.SetTitle(title);
            dialog.SetOkButtonLabel("Выбрать");
            // With no owner, a zero handle is passed and the dialog is not attached to any window.
            IntPtr parent = owner is not null ? new WindowInteropHelper(owner).Handle : IntPtr.Zero;
            // Show is declared with PreserveSig, so a cancel comes back as a non-zero result code
            // instead of an exception.
            if (dialog.Show(parent) != 0)
            {
                return null; // отмена или ошибка
            }
            dialog.GetResult(out IShellItem item);
            item.GetDisplayName(0x80058000 /* SIGDN_FILESYSPATH */, out string path);
            return path;
        }
        catch
        {
            // Any COM or marshalling failure, including one while the result is being read, is
            // returned the same way as a cancel.
            return null;
        }
    }

    /// <summary>
    /// These ComImport methods map to vtable slots in declaration order, so unused entries must
    /// stay in place and nothing may be reordered; only methods after the last one used may be left
    /// out.
    /// </summary>
    [ComImport]
    [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Show(IntPtr parent);
        void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
        void SetFileTypeIndex(uint iFileType);
        void GetFileTypeIndex(out uint piFileType);
        void Advise(IntPtr pfde, out uint pdwCookie);
        void Unadvise(uint dwCookie);
        void SetOptions(uint fos);
        void GetOptions(out uint pfos);
        void SetDefaultFolder(IShellItem psi);
        void SetFolder(IShellItem psi);
        void GetFolder(out IShellItem ppsi);
        void GetCurrentSelection(out IShellItem ppsi);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
        void GetResult(out IShellItem ppsi);
    }

    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem ppsi);
        void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
    }

    /// <summary>The shell's FileOpenDialog coclass; new-ing it creates the COM object.</summary>
    [ComImport]
    [Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    [ClassInterface(ClassInterfaceType.None)]
    private class FileOpenDialogRcw
    {
    }
}
