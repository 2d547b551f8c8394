using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using ThermReport.Core.Drawing;
using ThermReport.Core.Phpp;

namespace ThermReport.Core.Moisture;

// =============================================================
//  JSON persistence for the result objects.
// =============================================================
//  Fields are included, named floating-point literals (NaN, Infinity) are allowed, and objects
//  are populated on load. Load returns null for empty or unreadable text.
public static class ResultStore
{
    /// <summary>
    /// Populate fills existing collection and object members instead of replacing them, so defaults
    /// like `new()` lists are filled in place.
    /// </summary>
    static readonly JsonSerializerOptions Opt = new()
    {
        IncludeFields = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
    };

    public static string Save<T>(T value) => JsonSerializer.Serialize(value, Opt);

    public static T Load<T>(string text) where T : class
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Any parse error returns null, the same as empty input, so callers can't tell a bad file
        // from a missing one.
        try { return JsonSerializer.Deserialize<T>(text, Opt); }
        catch { return null; }
    }
}
