/*
 * Describes one cleaning category: fixed properties set at creation plus observable scan results
 * whose setters also raise notifications for the dependent text properties.
 */
namespace Metla.Core;

/// <summary>Категория объектов очистки (вкладка «Очистка»).</summary>
public sealed class CleanItem : Observable
{
    public string Id { get; init; } = "";
    private string _group = "";
    /// <summary>
    /// Kept as raw text and passed through Loc.T on every read, so a language change shows up on
    /// the next read.
    /// </summary>
    public string Group { get => Loc.T(_group); init => _group = value; }
    private string _name = "";
    public string Name { get => Loc.T(_name); init => _name = value; }
    private string _note = "";
    public string Note { get => Loc.T(_note); init => _note = value; }
    public string[] Paths { get; init; } = Array.Empty<string>();
    public bool NeedsAdmin { get; init; }
    /// <summary>Минимальный возраст файла в часах (0 — неважно).</summary>
    public double MinAgeHours { get; init; } = 1;

    public bool DefaultOn { get; internal set; }

    private bool _on;
    public bool On
    {
        get => _on;
        // OnChanged fires only when Set reports a change, so assigning the same value does
        // nothing.
        set { if (Set(ref _on, value)) OnChanged?.Invoke(); }
    }
    internal Action? OnChanged;

    private long _found;
    /// <summary>
    /// A new size also refreshes SizeText and HasSomething, which are computed from it.
    /// </summary>
    public long Found { get => _found; set { if (Set(ref _found, value)) { Raise(nameof(SizeText)); Raise(nameof(HasSomething)); } } }

    private int _files;
    public int Files { get => _files; set { if (Set(ref _files, value)) Raise(nameof(FilesText)); } }

    /// <summary>Количество найденных файлов, если они есть, иначе пустая строка.</summary>
    public string FilesText => Files > 0 ? Fmt.Count(Files) : "";

    private string _status = "";
    public string Status { get => _status; set => Set(ref _status, value); }

    private bool _scanned;
    public bool Scanned { get => _scanned; set { if (Set(ref _scanned, value)) Raise(nameof(SizeText)); } }

    /// <summary>Пока папка не просканирована — многоточие, иначе размер или «пусто».</summary>
    public string SizeText => Scanned ? (Found == 0 ? Loc.T("пусто") : Fmt.Size(Found)) : "…";
    public bool HasSomething => Found > 0;
    /// <summary>Папка есть, но недоступна без прав — отдельная подпись.</summary>
    public string AdminHint => NeedsAdmin && !Safety.IsAdmin ? Loc.T("нужны права администратора") : "";

    /// <summary>Какие именно папки найдены (для подсказки: пользователь видит, что будет очищено).</summary>
    private List<string> _roots = new();
    /// <summary>
    /// The setter raises RootsTip even when given the same list; edits made inside the list raise
    /// nothing.
    /// </summary>
    public List<string> Roots { get => _roots; internal set { _roots = value; Raise(nameof(RootsTip)); } }
    /// <summary>
    /// At most 12 folders are listed; with 15 roots the tip shows 12 lines plus one line for the 3
    /// others.
    /// </summary>
    public string RootsTip => Roots.Count == 0 ? Loc.T("папок не найдено") : string.Join("\n", Roots.Take(12)) + (Roots.Count > 12 ? "\n" + string.Format(Loc.T("…и ещё {0}"), Roots.Count - 12) : "");
}
