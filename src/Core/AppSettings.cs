/*
 * Holds user settings as one lazily loaded, process-wide instance stored as indented JSON in the
 * application data folder. Current loads the file on first use and falls back to defaults, while
 * Save serializes Current under both an in-process lock and a mutex named for all processes of the
 * session.
 */
using System.IO;
using System.Text.Json;

namespace Metla.Core;

/// <summary>Синглтон настроек.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Set on the first read of Current and reused afterwards; only Current assigns it.
    /// </summary>
    private static AppSettings? _current;
    private static readonly object Lock = new();

    private static string FilePath => Path.Combine(Dirs.AppData, "settings.json");

    /// <summary>Точка восстановления перед очисткой.</summary>
    public bool RestorePointBeforeClean { get; set; }

    /// <summary>Тема оформления.</summary>
    public string Theme { get; set; } = "System";

    public string Language { get; set; } = "";

    /// <summary>Выбранные категории очистки.</summary>
    public Dictionary<string, bool> Clean { get; set; } = new();

    /// <summary>Какую копию оставлять при удалении дубликатов.</summary>
    public string DupKeep { get; set; } = "oldest";

    public static AppSettings Current
    {
        get
        {
            lock (Lock)
            {
                if (_current is not null) return _current;
                // A missing, unreadable or malformed file leaves _current null and yields
                // defaults; explicit nulls in the JSON for Clean, Theme or DupKeep are replaced
                // below.
                try { _current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)); } catch { }
                _current ??= new AppSettings();
                _current.Clean ??= new Dictionary<string, bool>();
                _current.Theme ??= "System";
                _current.DupKeep ??= "oldest";
                return _current;
            }
        }
    }

    /// <summary>Запись атомарна: пишем во временный файл и переименовываем. Межпроцессная блокировка: настройки могут записываться из нескольких процессов.</summary>
    public static void Save()
    {
        lock (Lock)
        {
            using var m = new Mutex(false, @"Local\Metla.Settings");
            var got = false;
            try
            {
                // Waits up to three seconds and then writes anyway; an abandoned mutex counts as
                // acquired, and ReleaseMutex runs only when it was acquired.
                try { got = m.WaitOne(3000); } catch (AbandonedMutexException) { got = true; }
                Directory.CreateDirectory(Dirs.AppData);
                // The process id in the temp name keeps concurrent writers off the same temp file,
                // and the move replaces settings.json in one step; any I/O error is swallowed,
                // leaving the previous file.
                var tmp = FilePath + "." + Environment.ProcessId + ".tmp";
                // Current takes Lock again, which is allowed because this thread already holds it.
                File.WriteAllText(tmp, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch { }
            finally { if (got) m.ReleaseMutex(); }
        }
    }
}
