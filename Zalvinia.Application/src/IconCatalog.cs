/*
 * Loads icon definitions once from an embedded JSON resource into a frozen dictionary keyed by
 * name; Get throws for unknown names.
 */
using System.Collections.Frozen;
using System.Text.Json;

namespace Zalvinia.Application;

public sealed record IconDefinition(string Name, string Label, string[] Paths, string Accent, string Category);

public static class IconCatalog
{
    public static FrozenDictionary<string, IconDefinition> All { get; } = Read();

    public static IconDefinition Get(string name) => All.TryGetValue(name, out var icon)
        ? icon : throw new ArgumentException($"Unknown interface icon: {name}", nameof(name));

    private static FrozenDictionary<string, IconDefinition> Read()
    {
        // A missing resource gives a null stream that Deserialize rejects, which fails type
        // initialization.
        using var stream = typeof(IconCatalog).Assembly.GetManifestResourceStream($"{typeof(IconCatalog).Namespace}.Content.icons.json")!;
        // Web defaults read camelCase properties; duplicate names make ToFrozenDictionary throw.
        return JsonSerializer.Deserialize<List<IconDefinition>>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!
            .ToFrozenDictionary(x => x.Name);
    }
}
