using System.Net;
using Metla.Core;
using Xunit;

namespace Metla.Tests;

public class NetMonitorTests
{
    [Fact]
    public void IsPublic_excludes_private_loopback_link_local_and_cgnat()
    {
        string[] local = { "10.1.2.3", "172.16.0.1", "192.168.1.1", "169.254.1.1", "100.64.0.1", "127.0.0.1", "224.0.0.1", "::1", "fe80::1", "fd00::1", "::ffff:192.168.0.5" };
        string[] outside = { "8.8.8.8", "172.32.0.1", "2a00:1450::1", "::ffff:1.1.1.1" };
        Assert.All(local, a => Assert.False(NetMonitor.IsPublic(IPAddress.Parse(a)), a));
        Assert.All(outside, a => Assert.True(NetMonitor.IsPublic(IPAddress.Parse(a)), a));
    }

    [Fact]
    public void Firewall_rules_are_named_by_file_and_bound_to_the_program()
    {
        const string exe = @"C:\Games\Some App\game.exe";
        var block = NetMonitor.BlockArgs(exe);
        Assert.StartsWith("advfirewall firewall add rule name=\"", block);
        Assert.Contains("game.exe\" dir=out action=block program=\"" + exe + "\" enable=yes", block);
        var unblock = NetMonitor.UnblockArgs(exe);
        Assert.Equal(block.Split(' ')[4], unblock.Split(' ')[4]);
        Assert.EndsWith("program=\"" + exe + "\"", unblock);
    }
}
