/*
 * Models one installed program from the registry with what is known of its use, deriving display
 * texts, a staleness level and sort keys from Size, LastUsed and Installed. UsageStats is a
 * positional record of counts and flags plus a map of string lists.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Metla.Core;

/// <summary>Установленное приложение: из реестра Windows плюс то, что известно об использовании.</summary>
public sealed class InstalledProgram : Observable
{
    public string Folder { get; init; }
    private string _source = "";    // ключ перевода; показывается через Source

    /// <summary>
    /// Stores the translation key and translates on every read, so the current language applies.
    /// </summary>
    public string Source { get => Loc.T(_source); set => _source = value; }
    public string FolderKey { get; set; }
    public bool SharedFolder { get; set; }

    private long _size;
    /// <summary>
    /// SizeText is notified only when Set reports a change.
    /// </summary>
    public long Size { get => _size; set { if (Set(ref _size, value)) Raise(nameof(SizeText)); } }  // занимаемое место, байт

    public DateTime? LastUsed { get; set; }                  // последний запуск/использование
    public DateTime? Installed { get; init; }                // дата установки

    public bool IsComponent { get; init; }                   // системный компонент

    public string RegKey { get; init; } = "";                // ключ в реестре
    public string Name { get; init; } = "";
    public string DisplayName => IsComponent ? Name + (Loc.En ? "  · component" : "  · компонент") : Name;
    public string Version { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Uninstall { get; init; } = "";
    public bool SizeFromRegistry { get; init; }              // размер взят из реестра

    /// <summary>
    /// Whole days since last use, truncated and clamped: 100.7 days gives 100, a future date gives
    /// 0.
    /// </summary>
    public int? Days => LastUsed is { } d ? Math.Max(0, (int)(DateTime.Now - d).TotalDays) : null;

    /// <summary>
    /// "D:\Games" gives "D:"; paths without a drive letter show a dash.
    /// </summary>
    public string Drive => Folder is { Length: >= 2 } f && f[1] == ':' ? f[..2].ToUpperInvariant() : "—";
    public string SizeText => Size <= 0 ? "—" : Fmt.Size(Size);
    public string LastText => LastUsed is { } d ? Fmt.Date(d) : Loc.T("нет данных");
    public string DaysText => Days is { } n ? n.ToString() : "—";
    public string InstalledText => Fmt.Date(Installed);

    /// <summary>ok / mid / old / none / component — по давности использования.</summary>
    public string Level => IsComponent ? "component"
                         : Days is { } d ? (d >= 180 ? "old" : d >= 90 ? "mid" : "ok")
                         : "none";

    /// <summary>Для сортировки по колонкам.</summary>
    public long SortSize => Size;
    /// <summary>
    /// Unknown use sorts as -1, below programs used today.
    /// </summary>
    public int SortDays => Days ?? -1;
    public long SortLast => LastUsed?.Ticks ?? 0;
    public long SortInstalled => Installed?.Ticks ?? 0;

}

/// <summary>
/// Record equality compares Nested by reference, not by contents.
/// </summary>
public sealed record UsageStats(int UserAssist, int Bam, int Prefetch, int Steam, bool ATime, int ATimeIgnored, bool Admin,
                                Dictionary<string, List<string>> Nested);
