/*
 * Plain data records: one application's traffic totals, and one TCP or UDP connection sorted by
 * protocol and state.
 */
using System.Net;

namespace Metla.Core;

/// <summary>Трафик одного приложения: отправлено и получено.</summary>
public sealed record AppUsage(string Id, string Name, long Sent, long Received);

/// <summary>Одно TCP/UDP-соединение. Чистые данные, без WinAPI.</summary>
public readonly record struct Conn(int Pid, bool Tcp, IPAddress Local, int LocalPort, IPAddress Remote, int RemotePort, int State)
{
    public bool Listening => !Tcp || State == 2;           // ждёт входящие
    /// <summary>
    /// Only TCP entries can be active, and only when State is not 2, 11 or 1.
    /// </summary>
    public bool Active => Tcp && State is not (2 or 11 or 1);
}
