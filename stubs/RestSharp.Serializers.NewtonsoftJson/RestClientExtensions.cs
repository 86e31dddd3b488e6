// Stand-in for RestSharp.Serializers.NewtonsoftJson, which NuGet serves only for RestSharp 108:
// the one extension SqlWebConnection calls, for RestSharp 106.
using Newtonsoft.Json;
using RestSharp.Serialization;

namespace RestSharp.Serializers.NewtonsoftJson
{
   /// <summary>
   /// Writes request bodies and reads replies with Newtonsoft.Json and the settings given.
   /// </summary>
   public static class RestClientExtensions
   {
      public static IRestClient UseNewtonsoftJson(this IRestClient client, JsonSerializerSettings settings)
      {
         return client.UseSerializer(() => new JsonNetSerializer(settings));
      }

      private class JsonNetSerializer : IRestSerializer
      {
         private readonly JsonSerializerSettings _settings;

         public JsonNetSerializer(JsonSerializerSettings settings)
         {
            _settings = settings;
         }

         public string ContentType { get; set; } = "application/json";

         public DataFormat DataFormat { get { return DataFormat.Json; } }

         public string[] SupportedContentTypes
         {
            get { return new[] { "application/json", "text/json", "text/x-json", "text/javascript", "*+json" }; }
         }

         public string Serialize(object obj)
         {
            return JsonConvert.SerializeObject(obj, _settings);
         }

         public string Serialize(Parameter parameter)
         {
            return Serialize(parameter.Value);
         }

         public T Deserialize<T>(IRestResponse response)
         {
            return JsonConvert.DeserializeObject<T>(response.Content, _settings);
         }
      }
   }
}
