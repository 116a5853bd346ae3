// Stands in for the host's data buffer, which sends each record on to the stream named by the
// stream key: here each record is written as one line to a TextWriter.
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
