/*
 * Lets System.Text.Json read and write an IPAddress as a JSON string. Reading parses the string
 * with IPAddress.Parse, and a JSON null string gives a null address.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Plugins.SnmpTrap.Configuration;

internal class IPAddressConverter : JsonConverter<IPAddress>
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(IPAddress);
    }

    public override IPAddress? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetString();
        return value != null ? IPAddress.Parse(value) : null;
    }

    public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options)
    {
        if (value == null)
            return;
        writer.WriteStringValue(value.ToString());
    }
}
