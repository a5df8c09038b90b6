/*
 * Starts other programs: opens files, folders and links through the shell, shows a file in
 * Explorer, runs console tools and collects their output, and asks for administrator rights
 * through the UAC prompt.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Metla.Core;

public static class Shell
{
    /// <summary>Открывает путь, ссылку или команду оболочки; ошибки не показываются.</summary>
    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
    }

    /// <summary>Показывает файл или папку в Проводнике с выделением.</summary>
    public static void Reveal(string path)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Runs a console tool without a window and returns its exit code with stdout and stderr
    /// joined. oem reads the output in the console's OEM code page (schtasks, cmd tools). A tool
    /// that runs past the timeout is killed and gives -1.
    /// </summary>
    public static (int code, string output) Capture(string exe, string args, int timeoutMs, bool oem)
    {
        Encoding? enc = null;
        if (oem)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            enc = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        }
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = enc, StandardErrorEncoding = enc,
        };
        try
        {
            using var p = Process.Start(psi)!;
            var err = p.StandardError.ReadToEndAsync();
            var outp = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(true); } catch { }
                return (-1, "timeout");
            }
            return (p.ExitCode, outp.Result + err.Result);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }

    /// <summary>Запуск с правами администратора; false, если запрос UAC отклонён или запуск не удался.</summary>
    public static bool RunElevated(string exe, string args, bool wait)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true, Verb = "runas" });
            if (wait) p?.WaitForExit();
            return p is not null;
        }
        catch (Win32Exception) { return false; }
    }

    /// <summary>Запускает эту же программу от администратора; вызывающий затем закрывает текущую.</summary>
    public static bool RelaunchAsAdmin()
    {
        if (Environment.ProcessPath is not { } exe) return false;
        App.ReleaseSingle();
        if (RunElevated(exe, "", false)) return true;
        App.HoldSingle();   // UAC отклонён: эта копия остаётся единственной
        return false;
    }

    /// <summary>Ярлык на рабочем столе; возвращает путь к нему.</summary>
    public static string CreateDesktopShortcut()
    {
        var lnk = Path.Combine(Dirs.Desktop, "Метла.lnk");
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Путь к программе неизвестен");
        dynamic wsh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
                                               ?? throw new InvalidOperationException("WScript.Shell недоступен"))!;
        dynamic sc = wsh.CreateShortcut(lnk);
        sc.TargetPath = exe;
        sc.WorkingDirectory = Path.GetDirectoryName(exe);
        sc.IconLocation = exe + ",0";
        sc.Save();
        return lnk;
    }
}
