// The start: does the host's part for one SnmpTrap task, whose variables are read from the JSON file
// named on the command line; each record is printed as one JSON line until Ctrl+C.
using System.Text.Json;
using Agent.Plugins.SnmpTrap;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Services;

var variables = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0]))!;
using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    cancellation.Cancel();
};
await Host.CreateStrategy(Console.Out).Run(variables, [], Task.FromResult, cancellation.Token);

public static class Host
{
    /// <summary>
    /// Builds the host's services (logs to stderr, the data buffer over the output), lets the plugin
    /// register its own and creates the strategy that the plugin task names.
    /// </summary>
    public static IPluginTaskCallbackStrategy CreateStrategy(TextWriter output)
    {
        var bootstrap = new PluginTaskBootstrap();
        var services = new ServiceCollection()
            .AddLogging(logging => logging.AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace))
            .AddSingleton(new DataBuffer(output))
            .AddSingleton<IProxyServiceProvider>(provider => new ProxyServiceProvider(provider));
        bootstrap.RegisterServiceProvider(services, new ConfigurationBuilder().Build());
        return (IPluginTaskCallbackStrategy)services.BuildServiceProvider()
            .GetRequiredService(bootstrap.PluginTask.StrategyType);
    }
}
