// Stands in for Lextm.SharpSnmpLib: the SNMPv3 users, which v1 and v2c messages don't use.
namespace Lextm.SharpSnmpLib.Security;

public class UserRegistry;
