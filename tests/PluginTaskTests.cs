/*
 * Drives the SnmpTrap task through Host.CreateStrategy: raw SNMP datagrams are sent over loopback
 * UDP and the JSON lines it writes are compared as text. Receive does the shared work: it picks a
 * port, adds listen, port and streamKey, polls for the expected lines, then cancels Run.
 */
using System.Net;
using System.Net.Sockets;
using Monq.Plugins.Abstractions.Exceptions;
using Xunit;

namespace Agent.Plugins.SnmpTrap.Tests;

public class PluginTaskTests
{
    // Sent by snmptrap (v1 and v2c, as in the README) and snmpget (sysUpTime.0).
    private const string TrapV1 = "304c02010004067075626c6963a43f06072b06010401ce0f40047f00000102010602011143024a793024301206092b06010401ce0f0101040568656c6c6f300e06092b06010401ce0f010202012a";
    private const string TrapV2 = "306502010104067075626c6963a758020403dff917020100020100304a300e06082b0601020101030043024a7a3017060a2b06010603010104010006092b0601060301010503300f060a2b060102010202010102020102300e06092b06010401ce0f0103410107";
    private const string GetRequest = "302902010104067075626c6963a01c02046e0b8b74020100020100300e300c06082b060102010103000500";

    [Theory]
    [InlineData("")]
    [InlineData("  ")]
    public async Task Run_WithoutStreamKey_IsNotConfigured(string streamKey)
    {
        var strategy = Host.CreateStrategy(TextWriter.Null);
        // ThrowsAsync wants exactly this exception type, so any other error, such as one from the
        // missing mibPath, fails the test.
        var variables = new Dictionary<string, object> { ["streamKey"] = streamKey, ["mibPath"] = "missing" };

        await Assert.ThrowsAsync<PluginNotConfiguredException>(() =>
            strategy.Run(variables, [], Task.FromResult, CancellationToken.None));
    }

    [Fact]
    public async Task TrapV1_BecomesRecordWithCustomFields()
    {
        // The custom enterprise value x does not replace the trap's own enterprise in the expected
        // line, while site is added at the end.
        var fields = new Dictionary<string, object> { ["site"] = "lab", ["enterprise"] = "x" };
        var lines = await Receive(new() { ["customFields"] = fields }, 1, TrapV1);

        Assert.Equal("""
            {"enterprise":".1.3.6.1.4.1.9999","agentAddress":"127.0.0.1","generic":"EnterpriseSpecific","specific":17,"timestamp":19065,"variables":{".1.3.6.1.4.1.9999.1.1":"hello",".1.3.6.1.4.1.9999.1.2":42},"site":"lab"}
            """, Assert.Single(lines));
    }

    [Fact]
    public async Task TrapV2_BecomesRecord()
    {
        var lines = await Receive([], 1, TrapV2);

        Assert.Equal("""
            {"enterprise":".1.3.6.1.6.3.1.1.5.3","timestamp":19066,"variables":{".1.3.6.1.2.1.1.3.0":19066,".1.3.6.1.6.3.1.1.4.1.0":".1.3.6.1.6.3.1.1.5.3",".1.3.6.1.2.1.2.2.1.1.2":2,".1.3.6.1.4.1.9999.1.3":7}}
            """, Assert.Single(lines));
    }

    [Fact]
    public async Task NotATrap_IsSkippedAndListeningGoesOn()
    {
        // The request and the five bytes that are no SNMP message come first; a single line from
        // the v2 trap shows both were dropped without stopping the listener.
        var lines = await Receive([], 1, GetRequest, "0102030405", TrapV2);

        Assert.StartsWith("""{"enterprise":".1.3.6.1.6.3.1.1.5.3",""", Assert.Single(lines));
    }

    [Fact]
    public async Task MibPath_NamesTheOids()
    {
        var mibPath = Path.Combine(AppContext.BaseDirectory, "mibs");
        var lines = await Receive(new() { ["mibPath"] = mibPath }, 2, TrapV1, TrapV2);

        // An OID with no entry of its own is named by its nearest loaded ancestor plus the
        // remaining arcs: .1.3.6.1.4.1.9999.1.2 becomes TEST-MIB__testObjects.2.
        Assert.Equal(["""
            {"enterprise":"TEST-MIB__testMIB","agentAddress":"127.0.0.1","generic":"EnterpriseSpecific","specific":17,"timestamp":19065,"variables":{"TEST-MIB__testMessage":"hello","TEST-MIB__testObjects.2":42}}
            """, """
            {"enterprise":"SNMPv2-MIB__snmpTraps.3","timestamp":19066,"variables":{"SNMPv2-MIB__sysUpTime.0":19066,"SNMPv2-MIB__snmpTrapOID.0":"SNMPv2-MIB__snmpTraps.3","SNMPv2-SMI__mib-2.2.2.1.1.2":2,"TEST-MIB__testObjects.3":7}}
            """], lines);
    }

    /// <summary>
    /// Runs the task on a free loopback port, sends the datagrams, waits for the records it expects and
    /// cancels, which must end Run.
    /// </summary>
    private static async Task<string[]> Receive(Dictionary<string, object> variables, int count,
        params string[] datagrams)
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        variables["listen"] = "127.0.0.1";
        variables["port"] = port;
        variables["streamKey"] = "traps";
        var output = new StringWriter();
        // Run writes from its own thread; the synchronized wrapper locks on itself, so lock
        // (writer) below keeps a write out of the middle of ToString.
        var writer = TextWriter.Synchronized(output);
        using var cancellation = new CancellationTokenSource();
        var run = Host.CreateStrategy(writer).Run(variables, [], Task.FromResult, cancellation.Token);

        using var client = new UdpClient();
        foreach (var datagram in datagrams)
            await client.SendAsync(Convert.FromHexString(datagram), new IPEndPoint(IPAddress.Loopback, port));
        string[] lines = [];
        // Up to 100 polls of 100 ms, about 10 s; with fewer lines than count it returns what it
        // has and the assertion reports the gap.
        for (var wait = 0; lines.Length < count && wait < 100; wait++)
        {
            await Task.Delay(100);
            lock (writer)
                lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        cancellation.Cancel();
        // WaitAsync fails the test with TimeoutException if Run does not end within 10 s of
        // cancellation, and rethrows any error Run ended with.
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        return lines;
    }
}
