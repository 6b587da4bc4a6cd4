/*
 * Scales raid time limits in successful JSON responses of two client routes by a multiplier
 * bounded between 0.1 and 3.0. Read takes the multiplier from a request object and defaults to 1.
 * Transform parses the body, rewrites the escape-time fields of eligible locations, and
 * re-serializes only when a field changed; otherwise it returns the original bytes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alderel.ProductRuntime;

public static class RaidDuration
{
    public static decimal Validate(decimal value)
    {
        // Both bounds are inclusive.
        if (value < 0.1m || value > 3.0m) throw new ArgumentOutOfRangeException(nameof(value), "Raid duration must be between 0.1x and 3.0x");
        return value;
    }

    /// <summary>
    /// An absent key yields 1. A present value that is not a number, such as null or the string
    /// "2", raises InvalidDataException.
    /// </summary>
    public static decimal Read(JsonObject request) => !request.ContainsKey("raidDurationMultiplier") ? 1m
        : request["raidDurationMultiplier"] is JsonValue value && value.TryGetValue<decimal>(out var parsed)
            ? Validate(parsed) : throw new InvalidDataException("Raid duration must be a number");

    public static byte[] Transform(string route, byte[] body, decimal multiplier)
    {
        Validate(multiplier);
        // Returns before parsing when the multiplier is 1 or the route is not one of the two
        // handled ones.
        if (multiplier == 1m || route is not ("/client/locations" or "/client/match/local/start")) return body;
        var options = new JsonSerializerOptions { MaxDepth = 1024 };
        // A body that is not an object with err equal to 0 and an object "data" is passed through
        // unchanged.
        if (JsonNode.Parse(body, documentOptions: new JsonDocumentOptions { MaxDepth = 1024 }) is not JsonObject document
            || document["err"]?.GetValue<int>() != 0 || document["data"] is not JsonObject data) return body;
        var changed = false;
        void Scale(JsonObject location)
        {
            var id = location["Id"]?.GetValue<string>()?.ToLowerInvariant();
            // Locations with these ids keep their original limits.
            if (id is "hideout" or "develop" or "privatearea" or "suburbs" or "town" or "terminal_ui") return;
            foreach (var key in new[] { "EscapeTimeLimit", "EscapeTimeLimitCoop", "EscapeTimeLimitPVE", "escape_time_limit" })
                if (location[key] is JsonValue value && value.TryGetValue<decimal>(out var minutes) && minutes > 0)
                {
                    // Results are rounded half away from zero with a floor of 1. For example, 40 ×
                    // 0.1 gives 4, and 3 × 0.1 gives 0.3, which rounds to 0 and is raised to 1.
                    var next = Math.Max(1m, decimal.Round(minutes * multiplier, 0, MidpointRounding.AwayFromZero));
                    if (next > int.MaxValue) throw new InvalidDataException("Raid duration exceeds client range");
                    location[key] = (int)next;
                    changed = true;
                }
        }
        if (route == "/client/locations" && data["locations"] is JsonObject locations)
            foreach (var node in locations) if (node.Value is JsonObject location) Scale(location);
        if (route == "/client/match/local/start" && data["locationLoot"] is JsonObject local) Scale(local);
        return changed ? JsonSerializer.SerializeToUtf8Bytes(document, options) : body;
    }
}
