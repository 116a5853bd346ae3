// Stands in for Lextm.SharpSnmpLib: the SNMP data and PDUs that a trap carries (RFC 1157, RFC 3416).
using System.Net;
using System.Text;

namespace Lextm.SharpSnmpLib;

public interface ISnmpData;

public record Integer32(int Value) : ISnmpData
{
    public int ToInt32() => Value;
}

public abstract record Unsigned32(uint Value) : ISnmpData
{
    public uint ToUInt32() => Value;
}

public record Counter32(uint Value) : Unsigned32(Value);

public record Gauge32(uint Value) : Unsigned32(Value);

public record TimeTicks(uint Value) : Unsigned32(Value);

public record Counter64(ulong Value) : ISnmpData
{
    public ulong ToUInt64() => Value;
}

public record Null : ISnmpData;

public record ObjectIdentifier(uint[] Arcs) : ISnmpData
{
    public uint[] ToNumerical() => Arcs;
}

public record OctetString(byte[] Raw) : ISnmpData
{
    public override string ToString() => Encoding.UTF8.GetString(Raw);
}

public record IP(byte[] Raw) : ISnmpData
{
    public override string ToString() => new IPAddress(Raw).ToString();
}

public record Variable(ObjectIdentifier Id, ISnmpData Data);

/// <summary>
/// The PDU types by their BER tag.
/// </summary>
public enum SnmpType
{
    GetRequestPdu = 0xA0, GetNextRequestPdu, ResponsePdu, SetRequestPdu, TrapV1Pdu, GetBulkRequestPdu,
    InformRequestPdu, TrapV2Pdu, ReportPdu
}

public enum GenericCode
{
    ColdStart, WarmStart, LinkDown, LinkUp, AuthenticationFailure, EgpNeighborLoss, EnterpriseSpecific
}

public record SnmpPdu(SnmpType TypeCode) : ISnmpData;

public record TrapV1Pdu(ObjectIdentifier Enterprise, IP AgentAddress, GenericCode Generic, int Specific,
    TimeTicks TimeStamp, IList<Variable> Variables) : SnmpPdu(SnmpType.TrapV1Pdu);

/// <summary>
/// The first two variables of a v2 trap are sysUpTime.0 and snmpTrapOID.0.
/// </summary>
public record TrapV2Pdu(IList<Variable> Variables) : SnmpPdu(SnmpType.TrapV2Pdu)
{
    public uint TimeStamp => ((TimeTicks)Variables[0].Data).ToUInt32();

    public ObjectIdentifier Enterprise => (ObjectIdentifier)Variables[1].Data;
}
