/*
 * Listens for SNMP traps on a UDP endpoint and writes each raw datagram into a data buffer input.
 * The buffer later calls HandleRecord, which parses the datagram and turns a v1 or v2 trap into
 * JSON. OIDs are replaced by names from the loaded MIB tables, the custom fields are merged in,
 * and the result is returned as UTF-8 bytes. MIBs are loaded before listening starts, because
 * ResolveOid only reads the parser tables.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Plugins.SnmpTrap.Models;
using Kvartasoft.Snmp.MibParser;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Exceptions;
using Monq.Plugins.Abstractions.Extensions;
using Monq.Plugins.Abstractions.Models;
using Monq.Plugins.Abstractions.Services;
using Variable = Lextm.SharpSnmpLib.Variable;

namespace Agent.Plugins.SnmpTrap;

public class PluginTaskStrategy : IPluginTaskCallbackStrategy
{
    private readonly ILogger<PluginTaskStrategy> _logger;
    private readonly DataBuffer _dataBuffer;
    private readonly MibParser _mibParser;
    /// <summary>
    /// These are passed to the parser by bare name, not joined with the MIB directory, and are
    /// parsed before the user files.
    /// </summary>
    private static readonly string[] _predefinedMibs = ["SNMPv2-SMI", "SNMPv2-CONF", "SNMPv2-TC", "SNMPv2-MIB", "SNMPv2-TM"];

    public PluginTaskStrategy(
        IProxyServiceProvider proxyServiceProvider,
        MibParser mibParser)
    {
        _logger = proxyServiceProvider.GetRequiredService<ILogger<PluginTaskStrategy>>();
        _dataBuffer = proxyServiceProvider.GetRequiredService<DataBuffer>();
        _mibParser = mibParser;
    }

    public async Task Run(IDictionary<string, object> variables, IEnumerable<string> securedVariables,
        Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback,
        CancellationToken cancellationToken)
    {
        var config = variables.ToConfig<Config>();
        if (string.IsNullOrWhiteSpace(config.StreamKey))
        {
            throw new PluginNotConfiguredException("Stream key is not defined.");
        }

        LoadMibFiles(config.MibPath);

        var bufferInputSettings = GetBufferInputSettings(config, callback);

        var localEndPoint = new IPEndPoint(config.Listen, config.Port);
        using var udpClient = new UdpClient(localEndPoint);
        udpClient.Client.ReceiveBufferSize = config.BufferSize ?? config.ChunkSize;

        _logger.LogInformation("Listening on UDP port {Port}.", config.Port);

        // One pinned array is reused for every receive. ToArray copies each datagram so the next
        // receive cannot overwrite data that is still waiting in the buffer.
        var buffer = GC.AllocateArray<byte>(config.BufferSize ?? config.ChunkSize, pinned: true);
        var bufferMemory = new Memory<byte>(buffer);

        using var bufferInput = _dataBuffer.InitInput(bufferInputSettings);
        // The loop ends only when cancellation is requested. Any exception, including cancellation
        // during a receive, is logged, and then the token is checked again.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                _logger.LogInformation("Waiting for UDP broadcast...");

                var result = await udpClient.Client.ReceiveFromAsync(bufferMemory, SocketFlags.None,
                    localEndPoint, cancellationToken);

                var data = bufferMemory.Slice(0, result.ReceivedBytes).ToArray();

                await bufferInput.Write(data, cancellationToken);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while listening UDP port.");
            }
        }
    }

    private void LoadMibFiles(string mibDir)
    {
        // An empty path loads no MIBs at all, not even the predefined ones. ResolveOid then
        // matches nothing and returns the full numeric OID with a leading dot, such as ".1.3.6.1".
        if (string.IsNullOrEmpty(mibDir))
        {
            return;
        }

        foreach (var mibFile in _predefinedMibs)
        {
            _mibParser.ParseMibFile(mibFile);
        }

        // Takes every file in the top directory, whatever its extension.
        var mibFiles = Directory.GetFiles(mibDir, "*", SearchOption.TopDirectoryOnly);
        foreach (var mibFile in mibFiles)
        {
            _mibParser.ParseMibFile(mibFile);
        }


        // Runs only after all files are parsed, so definitions can refer to ones from other files.
        foreach (var mibTable in _mibParser.Tables.Values)
        {
            mibTable.FixOids();
        }
    }

    private BufferInputSettings GetBufferInputSettings(Config config,
        Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback)
    {
        // Round-trips the dictionary through JSON text to get a JsonObject that Parse can merge
        // into each record.
        var customFields =
            JsonNode.Parse(JsonSerializer.Serialize(config.CustomFields))
                ?.AsObject();

        return new BufferInputSettings(
            config.BufferInputName ?? $"snmpTrap.{config.TaskId}",
            config.StreamKey,
            config.BufferType,
            "none")
        {
            ChunkSize = config.ChunkSize,
            HandleRecord = record => Task.FromResult(Parse(record, customFields))
        };
    }

    private byte[] Parse(byte[] data, JsonObject? customFields)
    {
        // Only the first message of the datagram is converted.
        var messages = MessageFactory.ParseMessages(data, new UserRegistry());


        var pdu = messages[0].Pdu();

        // Any PDU other than a v1 or v2 trap throws, so the record fails in the buffer handler.
        var json = pdu switch
        {
            TrapV1Pdu trapV1 => TrapV1ToJson(trapV1),
            TrapV2Pdu trapV2 => TrapV2ToJson(trapV2),
            _ => throw new NotSupportedException($"SNMP PDU {pdu.TypeCode} is not supported.")
        };

        // Custom fields are added after the trap fields, and TryAdd keeps existing keys such as
        // "enterprise" from being overwritten.
        if (customFields is not null)
            SetCustomFields(json, customFields);

        return JsonSerializer.SerializeToUtf8Bytes(json);
    }

    private string ResolveOid(ObjectIdentifier oid)
    {
        // Grows a prefix one component at a time and keeps the name of the longest prefix that
        // matches. Unmatched trailing components are appended as numbers. For example, if
        // ".1.3.6.1.4.1.9" is item n of MIB M but ".1.3.6.1.4.1.9.9" matches nothing, the result
        // is "M__n.9".
        var numericalOid = oid.ToNumerical();
        var currentGroup = string.Empty;


        var endLength = numericalOid.Length;
        var resultName = string.Empty;
        foreach (var (x, i) in numericalOid.Select((x, i) => (x, i)))
        {
            // Prefixes take the form ".1.3.6", with a leading dot, and must equal the MIB OID
            // strings exactly.
            currentGroup += $".{x}";

            var isEnd = true;
            foreach (var mibTable in _mibParser.Tables.Values)
            {
                // In each table, groups are searched before items, and the first table with a hit
                // supplies the name.
                var group = mibTable.Groups.Values
                    .FirstOrDefault(group => group.OID == currentGroup);

                if (group != null)
                {
                    resultName = group.MIB + "__" + group.Name;
                    isEnd = false;
                    break;
                }


                var item = mibTable.Items.Values
                    .FirstOrDefault(item => item.OID == currentGroup);

                if (item != null)
                {
                    resultName = item.MIB + "__" + item.Name;
                    isEnd = false;
                    break;
                }
            }

            // Запомним где остановили поиск
            if (isEnd)
            {
                // i is the index of the first component whose prefix matched nothing, so the
                // components from there onward are appended.
                endLength = i;
                break;
            }
        }

        // Если найдено не до конца, добавляем OID xxxx.?.?.?...
        if (endLength < numericalOid.Length)
        {
            resultName = resultName + "." + string.Join(".", numericalOid[endLength..]);
        }

        return resultName;
    }

    /// <summary>
    /// Counters, gauges, integers and ticks become JSON numbers, OIDs become resolved names, and
    /// Null becomes JSON null. Nested trap PDUs are converted recursively, and every other type
    /// uses its ToString text.
    /// </summary>
    private JsonNode? ResolveData(ISnmpData data) => data switch
    {
        Counter32 counter32 => counter32.ToUInt32(),
        Counter64 counter64 => counter64.ToUInt64(),
        Gauge32 gauge32 => gauge32.ToUInt32(),
        ObjectIdentifier objectIdentifier => ResolveOid(objectIdentifier),
        Null => null,
        Integer32 integer32 => integer32.ToInt32(),
        TimeTicks timeTicks => timeTicks.ToUInt32(),
        TrapV1Pdu trapV1 => TrapV1ToJson(trapV1),
        TrapV2Pdu trapV2 => TrapV2ToJson(trapV2),
        _ => data.ToString(),
    };

    /// <summary>
    /// Generic is written as its enum name. Variables are keyed by resolved OID names.
    /// </summary>
    private JsonObject TrapV1ToJson(TrapV1Pdu trapV1) => new()
    {
        { "enterprise", ResolveOid(trapV1.Enterprise) },
        { "agentAddress", ResolveData(trapV1.AgentAddress) },
        { "generic", trapV1.Generic.ToString() },
        { "specific", trapV1.Specific },
        { "timestamp", ResolveData(trapV1.TimeStamp) },
        { "variables", new JsonObject(trapV1.Variables.Select(a => new KeyValuePair<string, JsonNode?>(
            ResolveOid(a.Id), ResolveData(a.Data)))) }
    };

    /// <summary>
    /// Unlike v1, the timestamp is written as the raw property value, and there is no agent address
    /// or generic/specific code.
    /// </summary>
    private JsonObject TrapV2ToJson(TrapV2Pdu trapV2) => new()
    {
        { "enterprise", ResolveOid(trapV2.Enterprise) },
        { "timestamp", trapV2.TimeStamp },
        { "variables", new JsonObject(trapV2.Variables.Select(a => new KeyValuePair<string, JsonNode?>(
            ResolveOid(a.Id), ResolveData(a.Data))))
    }
  };

    private static void SetCustomFields(JsonObject record, [DisallowNull] JsonObject customFields)
    {
        foreach (var item in customFields)
        {
            // Each value is cloned through its JSON text, because a JsonNode can belong to only
            // one parent. Reusing the shared node would fail on the second record.
            var value = item.Value is not null
                ? JsonNode.Parse(item.Value.ToJsonString())
                : null;

            record.TryAdd(item.Key, value);
        }
    }
}
