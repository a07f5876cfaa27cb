using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TemplateObjet
{
    /// <summary>
    /// Lecture et écriture JSON des classes d'échange (champs publics).
    /// </summary>
    public static class SerializableJSON<T>
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public static T LoadFromJSON(string Json)
        {
            // Blank or whitespace-only input gives default(T), which is null for classes, instead
            // of a parse error.
            if (string.IsNullOrWhiteSpace(Json))
                return default(T);
            return JsonSerializer.Deserialize<T>(Json, Options);
        }

        public static string ToJSON(T Valeur)
        {
            return JsonSerializer.Serialize(Valeur, Options);
        }
    }
}
