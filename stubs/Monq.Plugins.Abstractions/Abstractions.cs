// Stands in for the host's SDK (Monq.Plugins.Abstractions): what the host calls on a plugin task.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions.Models;

namespace Monq.Plugins.Abstractions;

public interface IPluginTaskBootstrap
{
    PluginTask PluginTask { get; }

    void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration);
}

public interface IPluginTaskCallbackStrategy
{
    Task Run(IDictionary<string, object> variables, IEnumerable<string> securedVariables,
        Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback,
        CancellationToken cancellationToken);
}

/// <summary>
/// The host's services handed to the plugin.
/// </summary>
public interface IProxyServiceProvider : IServiceProvider;

public class ProxyServiceProvider(IServiceProvider services) : IProxyServiceProvider
{
    public object? GetService(Type serviceType) => services.GetService(serviceType);
}
