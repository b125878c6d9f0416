// Stand-in for System.Web.Script.Serialization.JavaScriptSerializer (.NET Framework only): written from AlreTro's callers.
using System.Text.Json;

namespace System.Web.Script.Serialization
{
    public class JavaScriptSerializer
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public int MaxJsonLength { get; set; } = 2097152;

        public string Serialize(object obj)
        {
            // DateTime values come out here as ISO 8601 strings, unlike the real serializer's
            // \/Date(...)\/ form.
            var json = JsonSerializer.Serialize(obj, obj?.GetType() ?? typeof(object), Options);
            if (json.Length > MaxJsonLength)
                throw new InvalidOperationException($"The JSON is longer than MaxJsonLength ({MaxJsonLength})");
            return json;
        }
    }
}
