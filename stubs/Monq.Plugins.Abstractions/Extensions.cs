// Stands in for the host's SDK (Monq.Plugins.Abstractions): the task's variables as a config object.
using System.Text.Json;

namespace Monq.Plugins.Abstractions.Extensions;

public static class VariablesExtensions
{
    private static readonly JsonSerializerOptions _options = new() { PropertyNameCaseInsensitive = true };

    public static T ToConfig<T>(this IDictionary<string, object> variables) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(variables), _options)!;
}
