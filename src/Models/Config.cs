/*
 * Holds the plugin settings that Run reads from the task variables: the MIB directory, the UDP
 * endpoint to listen on, the data buffer options, and the extra fields merged into every record.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace Agent.Plugins.SnmpTrap.Models;

#pragma warning disable CS8618 // A field or property can be declared as nullable.
// Параметры конфигурации плагина
internal class Config
{
    /// <summary>
    /// Путь к MIB файлам
    /// </summary>
    public string MibPath { get; set; }

    [JsonConverter(typeof(Configuration.IPAddressConverter))]
    public IPAddress Listen { get; set; } = IPAddress.Any;

    /// <summary>
    /// 162 is the standard SNMP trap port.
    /// </summary>
    public int Port { get; set; } = 162;


    public string BufferType { get; set; } = "memory";


    /// <summary>
    /// Also used as the socket receive buffer size and the datagram array size when BufferSize is
    /// null.
    /// </summary>
    public int ChunkSize { get; set; } = 32768;


    public int? BufferSize { get; set; }

    /// <summary>
    /// Имя буфера ввода.
    /// </summary>
    public string? BufferInputName { get; set; }


    /// <summary>
    /// Required: Run throws PluginNotConfiguredException when this is blank or whitespace.
    /// </summary>
    public string StreamKey { get; set; } = string.Empty;

    public long TaskId { get; set; }

    public Dictionary<string, object> CustomFields { get; set; } = new Dictionary<string, object>();
}
#pragma warning restore
