// Stands in for the host's SDK (Monq.Plugins.Abstractions): the error for a task that lacks its settings.
namespace Monq.Plugins.Abstractions.Exceptions;

public class PluginNotConfiguredException(string message) : Exception(message);
