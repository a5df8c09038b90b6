/*
 * Manages three Windows integrations: a weekly schtasks.exe job running the program with
 * --autoclean, per-user Explorer menu entries for files and folders that run it with --scan and
 * the clicked path, and a PowerShell restore point. Members needing the program path throw
 * InvalidOperationException when it is unknown.
 */
using System;
using Microsoft.Win32;

namespace Metla.Core;

/// <summary>Задача по расписанию, пункт контекстного меню и точка восстановления.</summary>
internal static class Integration
{
    private const string TaskName = "Metla AutoClean";

    private static string Exe => Environment.ProcessPath
        ?? throw new InvalidOperationException("Не найден путь к программе");

    // ---------------- расписание ----------------

    public static bool AutoCleanScheduled()
    {
        // Exit code 0 from the query means a task with this name exists.
        var (code, _) = Shell.Capture("schtasks.exe", $"/query /tn \"{TaskName}\"", 15000, false);
        return code == 0;
    }

    /// <summary>Раз в неделю по воскресеньям в полдень.</summary>
    public static (bool ok, string message) ScheduleAutoClean()
    {
        // Escaped quotes keep the program path quoted inside the already quoted /tr argument, so
        // paths with spaces survive; /f below replaces an existing task of the same name.
        var run = $"\\\"{Exe}\\\" --autoclean";
        var (code, msg) = Shell.Capture("schtasks.exe",
            $"/create /tn \"{TaskName}\" /tr \"{run}\" /sc WEEKLY /d SUN /st 12:00 /f", 20000, true);
        return (code == 0, msg.Trim());
    }

    public static (bool ok, string message) UnscheduleAutoClean()
    {
        var (code, msg) = Shell.Capture("schtasks.exe", $"/delete /tn \"{TaskName}\" /f", 20000, true);
        return (code == 0, msg.Trim());
    }

    // ---------------- контекстное меню Проводника ----------------

    private static readonly string[] MenuRoots =
    {
        @"Software\Classes\*\shell\MetlaScan",
        @"Software\Classes\Directory\shell\MetlaScan",
    };

    public static bool ContextMenuInstalled()
    {
        using var k = Registry.CurrentUser.OpenSubKey(MenuRoots[0] + "\\command");
        // Only the all-files entry is checked, and only whether its command still names this
        // executable, so a moved program reads as not installed.
        return k?.GetValue("")?.ToString()?.Contains(Exe, StringComparison.OrdinalIgnoreCase) == true;
    }

    public static void InstallContextMenu()
    {
        foreach (var root in MenuRoots)
        {
            using var k = Registry.CurrentUser.CreateSubKey(root);
            k.SetValue("MUIVerb", "Проверить Метлой");
            k.SetValue("Icon", "\"" + Exe + "\",0");
            using var cmd = k.CreateSubKey("command");
            cmd.SetValue("", "\"" + Exe + "\" --scan \"%1\"");
        }
    }

    public static void RemoveContextMenu()
    {
        // Missing keys are ignored, so removing twice is harmless.
        foreach (var root in MenuRoots)
            Registry.CurrentUser.DeleteSubKeyTree(root, throwOnMissingSubKey: false);
    }

    // ---------------- точка восстановления Windows ----------------

    /// <summary>
    /// В Windows 11 лимит одна точка в сутки. Повтор не ошибка, а просто «уже есть».
    /// </summary>
    public static (bool ok, string message) CreateRestorePoint()
    {
        var (code, msg) = Shell.Capture("powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command \"Checkpoint-Computer -Description 'Metla' -RestorePointType MODIFY_SETTINGS -ErrorAction Stop\"",
            240000, false);
        // A successful run whose warning names the 1440-minute limit is reported as the
        // already-exists case rather than as a new point.
        if (code == 0 && msg.Trim().Contains("1440"))
            return (true, "точка за последние сутки уже есть — Windows не создаёт новую");
        // Failure output is trimmed and cut to its first 400 characters.
        return (code == 0, code == 0 ? "точка восстановления создана" : msg.Trim().Length > 400 ? msg.Trim()[..400] : msg.Trim());
    }
}
