// Stands in for the host's data buffer, which sends records to the stream key's stream: here each is a line on a TextWriter.
using System.Text;
using Monq.Plugins.Abstractions.Models;

namespace Monq.Plugins.Abstractions.Services;

public class DataBuffer(TextWriter output)
{
    public BufferInput InitInput(BufferInputSettings settings) => new(settings, output);
}

public sealed class BufferInput(BufferInputSettings settings, TextWriter output) : IDisposable
{
    /// <summary>
    /// An exception from HandleRecord reaches the caller.
    /// </summary>
    public async Task Write(byte[] record, CancellationToken cancellationToken) =>
        output.WriteLine(Encoding.UTF8.GetString(await settings.HandleRecord(record)));

    public void Dispose() => output.Flush();
}
