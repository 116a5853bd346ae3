// Stands in for Kvartasoft.Snmp.MibParser: reads the OID assignments of SMIv2 modules (RFC 2578).
using System.Text.RegularExpressions;

namespace Kvartasoft.Snmp.MibParser;

public partial class MibParser
{
    public Dictionary<string, MibTable> Tables { get; } = [];

    /// <summary>
    /// Reads one module from a file or, where no such file exists, the standard module of that name
    /// that ships with this stand-in. Parsing a module again replaces its table.
    /// </summary>
    public void ParseMibFile(string path)
    {
        var text = File.Exists(path)
            ? File.ReadAllText(path)
            : new StreamReader(GetType().Assembly.GetManifestResourceStream(path)
                ?? throw new FileNotFoundException($"No MIB file {path}.", path)).ReadToEnd();
        text = Ignored().Replace(text, " ");
        var module = Module().Match(text);
        if (!module.Success)
            throw new InvalidDataException($"{path} holds no MIB module.");

        var table = Tables[module.Groups[1].Value] = new MibTable(module.Groups[1].Value, this);
        foreach (Match entry in Assignment().Matches(text))
        {
            var value = entry.Groups["value"].Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var entries = entry.Groups["group"].Success ? table.Groups : table.Items;
            entries[entry.Groups["name"].Value] = new MibNode(table, entry.Groups["name"].Value, value);
        }
    }

    [GeneratedRegex("\"[^\"]*\"|--.*")]
    private static partial Regex Ignored();

    [GeneratedRegex(@"(\S+)\s+DEFINITIONS\s*::=\s*BEGIN")]
    private static partial Regex Module();

    [GeneratedRegex(@"\b(?<name>[a-z][\w-]*)\s+(?:(?<group>OBJECT\s+IDENTIFIER|MODULE-IDENTITY|OBJECT-IDENTITY)|" +
        @"OBJECT-TYPE|NOTIFICATION-TYPE|OBJECT-GROUP|NOTIFICATION-GROUP|MODULE-COMPLIANCE|AGENT-CAPABILITIES)\s" +
        @"(?:[^{}]|\{[^{}]*\})*?::=\s*\{(?<value>[^}]*)\}")]
    private static partial Regex Assignment();
}

public class MibTable(string name, MibParser parser)
{
    internal string Name => name;

    public Dictionary<string, MibNode> Groups { get; } = [];

    public Dictionary<string, MibNode> Items { get; } = [];

    /// <summary>
    /// Sets each entry's OID to its numeric form; an entry whose parent is not loaded gets none.
    /// </summary>
    public void FixOids()
    {
        foreach (var node in Groups.Values.Concat(Items.Values))
            node.OID = node.NumericOid();
    }

    /// <summary>
    /// Looks a parent up in this table first, then in every table of the parser.
    /// </summary>
    internal MibNode? Find(string name) =>
        Lookup(name) ?? parser.Tables.Values.Select(table => table.Lookup(name)).FirstOrDefault(node => node != null);

    private MibNode? Lookup(string name) => Groups.GetValueOrDefault(name) ?? Items.GetValueOrDefault(name);
}

public class MibNode(MibTable table, string name, string[] value)
{
    public string MIB => table.Name;

    public string Name => name;

    public string? OID { get; internal set; }

    /// <summary>
    /// Takes { parent n }, { parent n m }, { iso org(3) dod(6) 1 } and { 0 0 }.
    /// </summary>
    internal string? NumericOid()
    {
        var arcs = value.Select(arc => arc.TrimEnd(')').Split('(')[^1]).ToArray();
        var root = uint.TryParse(arcs[0], out _) ? "." + arcs[0] : table.Find(value[0])?.NumericOid();
        return root is null ? null : string.Join(".", [root, .. arcs[1..]]);
    }
}
