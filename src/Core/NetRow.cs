/*
 * One row of the network tab: an application's process IDs, traffic, connections, rates and risk,
 * with display text built from them. CopyFrom refreshes a row in place from a newly built one and
 * then calls Raise. ToThreat turns the row into a Threat entry.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace Metla.Core;

/// <summary>Строка вкладки «Сеть».</summary>
public sealed class NetRow : Observable
{
    /// <summary>
    /// CopyFrom copies every other property except this one, so a refreshed row keeps its Key.
    /// </summary>
    public string Key { get; init; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public List<int> Pids { get; set; } = new();
    public long Received { get; set; }
    public long Sent { get; set; }
    public int Connections { get; set; }
    public int RemoteIps { get; set; }
    public string ConnTip { get; set; } = "";
    public double DownRate { get; set; }
    public double UpRate { get; set; }
    public double Rate => DownRate + UpRate;
    public Risk Risk { get; set; }
    public string Detail { get; set; } = "";
    public string Publisher { get; set; } = "";
    public bool Blocked { get; set; }
    public bool IsSystem { get; set; }

    public long Total => Received + Sent;
    /// <summary>
    /// This is the first entry of Pids, or 0 when the list is empty, and ToThreat then leaves the
    /// PID out of the title.
    /// </summary>
    public int Pid => Pids.FirstOrDefault();

    // Нулевые значения показываются как «—».
    public string ReceivedText => Received > 0 ? Fmt.Size(Received) : "—";
    public string SentText => Sent > 0 ? Fmt.Size(Sent) : "—";
    /// <summary>
    /// For example, 5 connections to 3 addresses give "5  (3 IP)", RemoteIps of 0 gives just "5",
    /// and zero or fewer connections give a dash.
    /// </summary>
    public string ConnText => Connections <= 0 ? "—" : RemoteIps > 0
        ? $"{Connections}  ({RemoteIps} IP)"
        : Connections.ToString();
    public string RateText => Rate < 1 ? "—" : "↓ " + NetMonitor.Speed(DownRate) + "   ↑ " + NetMonitor.Speed(UpRate);
    public string RiskText => Loc.T(Risk switch {
        Risk.Danger => "опасно", Risk.Suspicious => "подозрительно", Risk.Info => "на заметку", _ => "в порядке"
    });
    public string Level => Risk.ToString().ToLowerInvariant();

    /// <summary>
    /// Falls back to Name when Path is empty, and adds Publisher on a second line only when it is
    /// non-empty.
    /// </summary>
    public string Tip => string.IsNullOrEmpty(this.Path) ? Name : this.Path + (Publisher.Length > 0 ? "\n" + Publisher : "");
    public bool HasFile => this.Path.Length > 0 && File.Exists(this.Path);

    public void CopyFrom(NetRow r)
    {
        // Pids is assigned by reference, so afterwards this row and r share one list.
        Name = r.Name; this.Path = r.Path; Pids = r.Pids;
        Received = r.Received; Sent = r.Sent; Connections = r.Connections; RemoteIps = r.RemoteIps; ConnTip = r.ConnTip;
        DownRate = r.DownRate; UpRate = r.UpRate; Risk = r.Risk; Detail = r.Detail; Publisher = r.Publisher;
        Blocked = r.Blocked; IsSystem = r.IsSystem;
        Raise();
    }

    public Threat ToThreat() => new()
    {
        Group = "network", Kind = "Сеть",
        Title = Pid > 0 ? $"{Name}  (PID {Pid})" : Name,
        Path = this.Path, Command = this.Path,
        Risk = Risk, Detail = Detail, Publisher = Publisher, Pid = Pid
    };
}
