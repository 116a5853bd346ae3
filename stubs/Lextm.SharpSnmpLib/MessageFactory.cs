// Stands in for Lextm.SharpSnmpLib: decodes SNMPv1 and v2c messages from BER (X.690) with AsnReader.
using System.Formats.Asn1;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public class SnmpMessage(SnmpPdu pdu)
{
    public SnmpPdu Pdu() => pdu;
}

public static class MessageFactory
{
    public static IList<SnmpMessage> ParseMessages(byte[] bytes, UserRegistry registry)
    {
        var reader = new AsnReader(bytes, AsnEncodingRules.BER);
        var messages = new List<SnmpMessage>();
        while (reader.HasData)
        {
            var message = reader.ReadSequence();
            var version = message.ReadInteger();
            // In this stub only v1 (0) and v2c (1) are read and the registry goes unused;
            // SharpSnmpLib also parses v3 messages, using the users in the registry.
            if (version > 1)
                throw new NotSupportedException($"SNMP message version {version} is not supported.");

            message.ReadOctetString(); // the community
            var tag = message.PeekTag();
            var pdu = message.ReadSequence(tag);
            messages.Add(new SnmpMessage((SnmpType)(0xA0 + tag.TagValue) switch
            {
                SnmpType.TrapV1Pdu => new TrapV1Pdu(ReadOid(pdu), (IP)ReadData(pdu),
                    (GenericCode)(int)pdu.ReadInteger(), (int)pdu.ReadInteger(),
                    (TimeTicks)ReadData(pdu), ReadVariables(pdu)),
                SnmpType.TrapV2Pdu => ReadTrapV2(pdu),
                var type => new SnmpPdu(type)
            }));
        }

        return messages;
    }

    private static TrapV2Pdu ReadTrapV2(AsnReader pdu)
    {
        // request-id, error-status and error-index
        for (var i = 0; i < 3; i++)
            pdu.ReadInteger();
        return new TrapV2Pdu(ReadVariables(pdu));
    }

    private static List<Variable> ReadVariables(AsnReader pdu)
    {
        var bindings = pdu.ReadSequence();
        var variables = new List<Variable>();
        while (bindings.HasData)
        {
            var binding = bindings.ReadSequence();
            variables.Add(new Variable(ReadOid(binding), ReadData(binding)));
        }

        return variables;
    }

    private static ObjectIdentifier ReadOid(AsnReader reader) =>
        new(reader.ReadObjectIdentifier().Split('.').Select(uint.Parse).ToArray());

    private static ISnmpData ReadData(AsnReader reader)
    {
        var tag = reader.PeekTag();
        if (tag.HasSameClassAndValue(Asn1Tag.Null))
        {
            reader.ReadNull();
            return new Null();
        }

        // In this stub any other tag falls through to OctetString; SharpSnmpLib has its own types
        // for tags such as Opaque and NoSuchObject.
        return (tag.TagClass, tag.TagValue) switch
        {
            (TagClass.Universal, 2) => new Integer32((int)reader.ReadInteger()),
            (TagClass.Universal, 6) => ReadOid(reader),
            (TagClass.Application, 0) => new IP(reader.ReadOctetString(tag)),
            (TagClass.Application, 1) => new Counter32((uint)reader.ReadInteger(tag)),
            (TagClass.Application, 2) => new Gauge32((uint)reader.ReadInteger(tag)),
            (TagClass.Application, 3) => new TimeTicks((uint)reader.ReadInteger(tag)),
            (TagClass.Application, 6) => new Counter64((ulong)reader.ReadInteger(tag)),
            _ => new OctetString(reader.ReadOctetString(tag))
        };
    }
}
