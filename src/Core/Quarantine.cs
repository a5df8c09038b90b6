/*
 * Moves files out of the way so they can no longer run. Each file goes under the quarantine
 * folder in the app data folder with a neutral name, and a JSON record beside it keeps where it
 * came from, why, when and its size, so Restore can put it back and Delete can remove it.
 */
using System.IO;
using System.Text.Json;

namespace Metla.Core;

public sealed class QuarantineEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Original { get; set; } = "";
    public string Reason { get; set; } = "";
    public DateTime When { get; set; }
    public long Size { get; set; }
    /// <summary>Файл убран из папки автозагрузки при её отключении.</summary>
    public bool Autorun { get; set; }
}

public static class Quarantine
{
    static string Folder => Path.Combine(Dirs.AppData, "quarantine");
    static string Data(QuarantineEntry e) => Path.Combine(Folder, e.Id + ".bin");
    static string Record(QuarantineEntry e) => Path.Combine(Folder, e.Id + ".json");

    /// <summary>Переносит файл в карантин; исходного файла после этого нет.</summary>
    public static QuarantineEntry Put(string path, string reason, bool autorun)
    {
        var info = new FileInfo(path);
        var e = new QuarantineEntry
        {
            Id = Guid.NewGuid().ToString("N"), Name = info.Name, Original = info.FullName,
            Reason = reason, When = DateTime.Now, Size = info.Length, Autorun = autorun,
        };
        Directory.CreateDirectory(Folder);
        if ((info.Attributes & FileAttributes.ReadOnly) != 0) info.Attributes &= ~FileAttributes.ReadOnly;
        File.Move(info.FullName, Data(e));
        File.WriteAllText(Record(e), JsonSerializer.Serialize(e));
        return e;
    }

    /// <summary>Записи карантина, новые сверху; битые записи пропускаются.</summary>
    public static List<QuarantineEntry> List()
    {
        var list = new List<QuarantineEntry>();
        if (!Directory.Exists(Folder)) return list;
        foreach (var f in Directory.EnumerateFiles(Folder, "*.json"))
        {
            try { if (JsonSerializer.Deserialize<QuarantineEntry>(File.ReadAllText(f)) is { } e && File.Exists(Data(e))) list.Add(e); }
            catch { }
        }
        return list.OrderByDescending(e => e.When).ToList();
    }

    /// <summary>Возвращает файл на прежнее место; занятое место не перезаписывается.</summary>
    public static void Restore(QuarantineEntry e)
    {
        if (File.Exists(e.Original)) throw new IOException("На прежнем месте уже есть файл: " + e.Original);
        Directory.CreateDirectory(Path.GetDirectoryName(e.Original)!);
        File.Move(Data(e), e.Original);
        File.Delete(Record(e));
    }

    public static void Delete(QuarantineEntry e)
    {
        File.Delete(Data(e));
        File.Delete(Record(e));
    }
}
