/*
 * Holds one shared set of JSON settings and two helpers that use it and return null or default
 * instead of throwing. Names are written camelCase and read case-insensitively. Null properties
 * are omitted. Trailing commas and comments are tolerated on read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LearningUtils.Core.Serialization;

public static class AppJson
{
    public static readonly JsonSerializerOptions Options = Build();

    private static JsonSerializerOptions Build() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        // Enum values are written all lower-case, e.g. "clozedeletion".
        Converters = { new JsonStringEnumConverter(new LowerCaseNamingPolicy(), allowIntegerValues: true) }
    };

    private sealed class LowerCaseNamingPolicy : JsonNamingPolicy
    {
        /// <summary>
        /// The invariant culture gives the same enum text on every machine, whatever its locale.
        /// </summary>
        public override string ConvertName(string name) => name.ToLowerInvariant();
    }

    public static string? TrySerialize<T>(T value)
    {
        if (value is null) return null;
        try { return JsonSerializer.Serialize(value, Options); }
        catch { return null; }
    }

    /// <summary>
    /// For value types, a failed parse returns the same zero or false as a parsed zero.
    /// </summary>
    public static T? TryDeserialize<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return default;
        try { return JsonSerializer.Deserialize<T>(json, Options); }
        catch { return default; }
    }
}
