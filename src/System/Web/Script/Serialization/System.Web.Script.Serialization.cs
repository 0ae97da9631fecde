/*
 * Turns JSON text into plain .NET values (ordinal string-keyed dictionaries, object arrays,
 * strings, longs or doubles, booleans, null) and writes objects back as compact JSON with property
 * names unchanged.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Web.Script.Serialization;

namespace System.Web.Script.Serialization;

internal sealed class JavaScriptSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false
    };

    public T? Deserialize<T>(string input)
    {
        using var document = JsonDocument.Parse(input);
        var root = ConvertValue(document.RootElement);
        // The converted root is returned only if it already is a T; otherwise default, so
        // Deserialize<string>("{}") gives null.
        return root is T typed ? typed : default;
    }

    public string Serialize(object? value) => JsonSerializer.Serialize(value, Options);

    private static object? ConvertValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().ToDictionary(static property => property.Name, static property => ConvertValue(property.Value), StringComparer.Ordinal),
        JsonValueKind.Array => element.EnumerateArray().Select(ConvertValue).ToArray(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out var whole) ? (object)whole : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };
}
