/*
 * Gives every caller one shared set of System.Text.Json settings and thin generic wrappers, so
 * settings and profiles are written and read the same way everywhere.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace KeySwitcher.Core
{
    /// <summary>Трансфер-настройки и профили держим в JSON, чтобы они были человекочитаемы и переносимы.</summary>
    public static class Json
    {
        /// <summary>
        /// Built once when the class is first used and shared by every Serialize and Deserialize
        /// call.
        /// </summary>
        public static readonly JsonSerializerOptions Options = Create();

        private static JsonSerializerOptions Create()
        {
            var o = new JsonSerializerOptions
            {
                WriteIndented               = true,
                PropertyNameCaseInsensitive = true,
                ReadCommentHandling         = JsonCommentHandling.Skip,
                AllowTrailingCommas         = true,
                PropertyNamingPolicy        = null,
                Encoder                     = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // кириллица без \u-эскейпов
                Converters                  = { new JsonStringEnumConverter() },           // enum — словами, не числами
                TypeInfoResolver            = new DefaultJsonTypeInfoResolver(),
            };
            // After this, any change to the options throws. MakeReadOnly also needs a
            // TypeInfoResolver, which is why the default resolver is set explicitly.
            o.MakeReadOnly();
            return o;
        }

        public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

        /// <summary>
        /// Returns null when the JSON is the literal null and throws JsonException on malformed
        /// text.
        /// </summary>
        public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}
