/*
 * Keeps each replay's resume position in a JSON file, loaded lazily into a shared dictionary that
 * Set rewrites in full.
 */
using System.IO;
using System.Text.Json;

namespace MideTro;

/// <summary>Resume position per replay, stored on disk.</summary>
public static class Resume
{
    static readonly string FilePath = Path.Combine(Site.DataDir, "reprise.json");
    static Dictionary<string, double>? _map;

    /// <summary>
    /// The first Get or Set triggers the load.
    /// </summary>
    static Dictionary<string, double> Map => _map ??= Load();

    static Dictionary<string, double> Load()
    {
        // A missing or unreadable file gives an empty map.
        try { return JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public static double Get(string vid) => Map.GetValueOrDefault(vid, 0);

    public static void Set(string vid, double pos)
    {
        Map[vid] = pos;
        // Write errors are ignored; the position still stays in memory for the session.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(Map)); } catch { }
    }
}
