/*
 * Known folders of this machine and user, read once from the environment. AppData is the
 * program's own folder for settings, logs and the quarantine.
 */
using System.IO;

namespace Metla.Core;

public static class Dirs
{
    static string F(Environment.SpecialFolder f) => Environment.GetFolderPath(f);

    public static readonly string User = F(Environment.SpecialFolder.UserProfile);
    public static readonly string Roaming = F(Environment.SpecialFolder.ApplicationData);
    public static readonly string Local = F(Environment.SpecialFolder.LocalApplicationData);
    public static readonly string ProgramData = F(Environment.SpecialFolder.CommonApplicationData);
    public static readonly string Windows = F(Environment.SpecialFolder.Windows);
    public static readonly string ProgramFiles = F(Environment.SpecialFolder.ProgramFiles);
    public static readonly string ProgramFilesX86 = F(Environment.SpecialFolder.ProgramFilesX86);
    public static readonly string Desktop = F(Environment.SpecialFolder.DesktopDirectory);
    public static readonly string Documents = F(Environment.SpecialFolder.MyDocuments);
    public static readonly string Downloads = Path.Combine(User, "Downloads");
    public static readonly string Temp = Path.GetTempPath().TrimEnd('\\', '/');
    public static readonly string SystemDrive = Path.GetPathRoot(Windows) is { Length: > 0 } r ? r : @"C:\";
    public static readonly string AppData = Path.Combine(Local, "Metla");

    /// <summary>Склеивает части пути.</summary>
    public static string J(params string[] parts) => Path.Combine(parts);
}
