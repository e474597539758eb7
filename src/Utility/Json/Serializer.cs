/*
 * Shared System.Text.Json options: names are written in camelCase and matched case-insensitively
 * on read, so a JSON "sites" fills Sites. VpnDeployment.Equals compares the strings serialized
 * with these options.
 */
using System.Text.Json;

namespace Shared.Utility.Json {
    /// <summary>
    /// JSON with camelCase names, read case-insensitively
    /// </summary>
    public static class Serializer {
        private static readonly JsonSerializerOptions _options = new() {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public static string ToJson(object? value) {
            return JsonSerializer.Serialize(value, _options);
        }

        public static T? ToObject<T>(string json) {
            return JsonSerializer.Deserialize<T>(json, _options);
        }
    }
}
