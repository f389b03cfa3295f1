// Stand-in for JsonFx, which no registry here serves: hands on to System.Text.Json.
namespace JsonFx.Json
{
    using System.Text.Json;

    public static class JsonReader
    {
        public static T Deserialize<T>(string value)
        {
            return JsonSerializer.Deserialize<T>(value);
        }
    }
}
