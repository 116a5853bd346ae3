// Stands in for the host's SDK (Monq.Plugins.Abstractions): the task's registration and buffer settings.
namespace Monq.Plugins.Abstractions.Models;

public record PluginTask(string Name, string Command, Type StrategyType);

public record BufferInputSettings(string Name, string StreamKey, string BufferType, string Compression)
{
    public int ChunkSize { get; init; }

    /// <summary>
    /// Turns one received record into the bytes that are sent on.
    /// </summary>
    public required Func<byte[], Task<byte[]>> HandleRecord { get; init; }
}
