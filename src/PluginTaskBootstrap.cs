/*
 * Registers the SnmpTrap task under the command "snmpTrap". Each task gets a new
 * PluginTaskStrategy, and every one of them shares a single MibParser.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Models;
using Kvartasoft.Snmp.MibParser;

namespace Agent.Plugins.SnmpTrap;

public class PluginTaskBootstrap : IPluginTaskBootstrap
{
    private const string Name = "SnmpTrap";

    private const string Command = "snmpTrap";

    public PluginTask PluginTask
    {
        get => new(Name, Command, typeof(PluginTaskStrategy));
    }

    public void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration)
    {
        services.AddTransient<PluginTaskStrategy>();
        // Because the parser is shared, tables loaded by one run stay in place for later runs.
        services.AddSingleton(new MibParser());
    }
}
