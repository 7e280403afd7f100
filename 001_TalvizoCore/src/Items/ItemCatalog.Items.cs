using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talvizo.Core.World;

namespace Talvizo.Core.Items;

public sealed partial class ItemCatalog
{
    private static readonly JsonSerializerOptions FieldOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Reads items.json: <c>{ "schemaVersion": 1, "items": [ { "id", "name", "kind", ... } ] }</c>. Each entry
    /// carries ItemDefinition's fields under their camelCase names, enums by name; an absent optional field keeps
    /// its default. Every problem is collected; the catalog is null when there is any.
    /// </summary>
    private static (ItemCatalog Catalog, IReadOnlyList<string> Warnings) ParseItems(
        string itemsJson, double reserved, int schemaVersion, List<string> warnings)
    {
        JsonElement root;
        try { root = JsonDocument.Parse(itemsJson).RootElement; }
        catch (JsonException e) { warnings.Add($"items.json is not JSON: {e.Message}"); return (null, warnings); }
        // A version out of range is only recorded; parsing goes on so that every later problem is
        // reported too.
        var version = Int(root, "schemaVersion");
        if (version < schemaVersion || version > SupportedSchemaVersion)
            warnings.Add($"items.json: schemaVersion must be {schemaVersion}..{SupportedSchemaVersion}, not {version}.");
        if (!root.TryGetProperty("items", out var list) || list.ValueKind != JsonValueKind.Array)
        {
            warnings.Add("items.json: 'items' must be a list.");
            return (null, warnings);
        }
        var items = new Dictionary<string, ItemDefinition>(StringComparer.Ordinal);
        // The first public constructor defines the accepted fields: a parameter with a default
        // value is optional, and one without is required.
        var parameters = typeof(ItemDefinition).GetConstructors()[0].GetParameters();
        int index = 0;
        foreach (var entry in list.EnumerateArray())
        {
            var where = $"items[{index++}]" + (Str(entry, "id") is { } named ? $" '{named}'" : "");
            var values = new object?[parameters.Length];
            bool ok = true;
            foreach (var p in parameters)
            {
                // Only the first letter is lowered, so StackLimit is read as stackLimit.
                var name = char.ToLowerInvariant(p.Name![0]) + p.Name[1..];
                // An entry that is not an object reports each required field as missing.
                if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty(name, out var field))
                {
                    if (p.HasDefaultValue) values[p.Position] = p.DefaultValue;
                    else { warnings.Add($"{where}: '{name}' is required."); ok = false; }
                    continue;
                }
                try
                {
                    values[p.Position] = p.ParameterType == typeof(WearInfo)
                        ? ParseWear(field, where, warnings)
                        : field.Deserialize(p.ParameterType, FieldOptions);
                }
                catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException)
                {
                    warnings.Add($"{where}: '{name}' can't be read as {Nullable.GetUnderlyingType(p.ParameterType)?.Name ?? p.ParameterType.Name}.");
                    ok = false;
                }
            }
            // An entry with any missing or unreadable field is skipped, and its warning already
            // keeps the catalog null.
            if (!ok) continue;
            var def = (ItemDefinition)typeof(ItemDefinition).GetConstructors()[0].Invoke(values);
            // Only the first failing check is reported, and on a duplicate id the first definition
            // stays.
            if (!ChunkCodec.IsValidId(def.Id)) warnings.Add($"{where}: '{def.Id}' is not a valid item id.");
            else if (def.StackLimit < 1) warnings.Add($"{where}: stackLimit must be at least 1.");
            else if (!items.TryAdd(def.Id, def)) warnings.Add($"{where}: '{def.Id}' is defined twice.");
        }
        return (warnings.Count == 0 ? new ItemCatalog(items) : null, warnings);
    }
}
