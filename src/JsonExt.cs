using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MideTro;

/// <summary>
/// Null-safe reads of the site's JSON answers: a missing key, a null node or a node of another
/// kind gives "", false, 0 or an empty list instead of throwing.
/// </summary>
public static class JsonExt
{
    static JsonNode? At(JsonNode? node, string key) => node is JsonObject o ? o[key] : null;

    /// <summary>A value's text: a string as it is, a number or a bool as written in the JSON.</summary>
    static string Text(JsonNode? value) => value switch
    {
        null => "",
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        JsonValue v when v.GetValueKind() == JsonValueKind.Null => "",
        _ => value.ToJsonString(),
    };

    public static string S(this JsonNode? node, string key) => Text(At(node, key));

    public static bool B(this JsonNode? node, string key) => At(node, key) switch
    {
        JsonValue v when v.GetValueKind() == JsonValueKind.True => true,
        JsonValue v when v.GetValueKind() is JsonValueKind.Number or JsonValueKind.String =>
            Text(v) is "true" || L(node, key) != 0,
        _ => false,
    };

    public static long L(this JsonNode? node, string key)
    {
        string text = Text(At(node, key));
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole)) return whole;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (long)d : 0;
    }

    public static int I(this JsonNode? node, string key) => (int)L(node, key);

    public static List<JsonNode> Items(this JsonNode? node, string key) =>
        At(node, key) is JsonArray a ? a.OfType<JsonNode>().ToList() : new();

    public static List<string> Strings(this JsonNode? node, string key) =>
        Items(node, key).Select(Text).ToList();
}
