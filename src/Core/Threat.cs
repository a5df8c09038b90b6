/*
 * Data shapes for the result view: a Threat row with the actions its fields allow, a reference
 * that locates an autorun entry, and a snapshot of Defender status. Threat works out its Can flags
 * from Path, Group, Autorun and Pid each time they are read, so they follow the file system at the
 * moment of the query.
 */
using System;
using Microsoft.Win32;

namespace Metla.Core;

// Угроза — строка карточки результатов.
//   Kind/Detail — строки-ключи локализации; геттеры переводят их через Loc.T.
public sealed class Threat : Observable
{
    public string Title { get; init; } = "";
    public string Path { get; init; } = "";

    private string _kind = "";
    private bool _done;
    public Risk Risk { get; set; }
    public string Kind { get => Loc.T(_kind); init => _kind = value; }
    private string _detail = "";
    /// <summary>
    /// Unlike Kind, Detail can be replaced after creation. The new value is stored as a key and
    /// translated by the getter.
    /// </summary>
    public string Detail { get => Loc.T(_detail); set => _detail = value; }
    public string Publisher { get; set; } = "";
    public AutorunRef? Autorun { get; init; }
    public int Pid { get; init; }
    public string Command { get; init; } = "";
    public string Group { get; init; } = "";   // hosts/system/…

    /// <summary>
    /// Any Risk other than Danger, Suspicious or Info, including the default value, falls through
    /// to the fine label.
    /// </summary>
    public string RiskText => Loc.T(Risk switch { Risk.Danger => "опасно", Risk.Suspicious => "подозрительно", Risk.Info => "на заметку", _ => "в порядке" });
    /// <summary>
    /// This is the lowercased enum name, so Risk.Danger gives "danger".
    /// </summary>
    public string Level => Risk.ToString().ToLowerInvariant();

    /// <summary>
    /// File.Exists runs on every read, so the flag turns false once the file is gone. Rows in the
    /// hosts and system groups stay excluded even when their file exists.
    /// </summary>
    public bool CanQuarantine => System.IO.File.Exists(Path) && !Safety.IsProtected(Path) && Group is not ("hosts" or "system");
    // Отключать можно только записи автозапуска вида reg и file.
    public bool CanDisable => Autorun is { Kind: "reg" or "file" };
    public bool CanEnable => Autorun?.Kind == "disabled";
    /// <summary>
    /// A Pid left at its default of 0, as on rows that are not processes, gives false.
    /// </summary>
    public bool CanKill => Pid > 4;
    public bool HasFile => System.IO.File.Exists(Path);
    /// <summary>
    /// Only this setter goes through Set of the Observable base. The other setters assign the field
    /// directly.
    /// </summary>
    public bool Done { get => _done; set => Set(ref _done, value); } // строка карточки разрешена
}

// Ссылка на запись автозапуска — достаточно, чтобы её убрать или поставить обратно.
public sealed record AutorunRef(string Kind, string Location, string ValueName,
    RegistryHive Hive = RegistryHive.CurrentUser, RegistryView View = RegistryView.Default)
{
    /// <summary>
    /// The positional parameters are declared again as init properties. Hive defaults to
    /// CurrentUser and View to Default when they are omitted.
    /// </summary>
    public string Kind { get; init;} = Kind;
    public string Location {get; init;} = Location;
    public string ValueName {get; init;} = ValueName;
    public RegistryHive Hive {get; init;} = Hive; 
    public RegistryView View {get; init;} = View;
}

// Защита от вирусов (Microsoft Defender), только чтение.
public sealed class DefenderStatus
{
    public bool Ok { get; set; }
    public bool RealTime { get; set; }
    public DateTime? Signatures { get; set; }
    public DateTime? LastQuick { get; set; }
    public DateTime? LastFull { get; set; }
    public string Error { get; set; } = "";
}
