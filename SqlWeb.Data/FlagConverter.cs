/*
 * Converts a flags-style enum T to and from JSON. On read it accepts a single integer or string,
 * or an array of names or numbers. On write it emits the set as an array of member names. ReadJson
 * starts from default(T) and uses dynamic so that bitwise OR works on the generic enum. WriteJson
 * walks the enum's declared values and writes each one whose bits are all still present in the
 * value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SqlWeb.Data
{
   internal class FlagConverter<T> : JsonConverter
      where T : struct, IConvertible
   {
      public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
      {
         // dynamic is needed because C# has no | operator on a generic T constrained only to
         // struct; a JSON null token returns this default unchanged.
         dynamic oOut = default(T);

         if (reader.TokenType != JsonToken.Null)
         {
            if (reader.TokenType == JsonToken.StartArray)
            {
               foreach (object o in JToken.Load(reader).ToObject<List<object>>())
               {
                  // An entry that parses neither as a member name (case ignored) nor as a number
                  // is skipped silently rather than failing the whole array.
                  if (Enum.TryParse(o.ToString(), ignoreCase: true, out T val))
                     oOut |= val;
               }
            }
            else
            {
               // Try to load the token into a JValue
               JValue jValue = new JValue(reader.Value);

               switch (reader.TokenType)
               {
                  case JsonToken.Integer:
                  case JsonToken.String:
                     // A single value that fails to parse leaves default(T) in place instead of
                     // throwing.
                     if (Enum.TryParse(jValue.ToString(), ignoreCase: true, out T val))
                        oOut = val;
                     break;

                  default: throw new JsonReaderException(string.Format("Unable to convert {0} to {1}",
                           reader.TokenType.ToString(), typeof(T).ToString()));
               }
            }
         }

         return oOut;
      }

      public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
      {
         Type oType = value.GetType();
         if (oType == typeof(T) && oType.IsEnum)
         {
            Type enumType = oType.GetEnumUnderlyingType();
            Array enums = Enum.GetValues(oType);
            dynamic rawValue = Convert.ChangeType(value, enumType, CultureInfo.InvariantCulture);

            writer.WriteStartArray();

            // Enum.GetValues yields members in ascending order. For A=1, B=2, C=3 and a value of
            // 3: A matches and leaves 2, then B matches and leaves 0, then C no longer matches, so
            // the output is ["A","B"].
            foreach (dynamic val in enums)
            {
               dynamic enumVal = Convert.ChangeType(val, enumType, CultureInfo.InvariantCulture);
               if ((rawValue & enumVal) == enumVal)
               {
                  // Removing the matched bits stops a later combined member from being written
                  // again for bits already named.
                  rawValue -= enumVal;
                  writer.WriteValue(Enum.GetName(oType, val));
               }
            }

            writer.WriteEndArray();
         }
      }

      public override bool CanRead
      {
         get
         {
            return true;
         }
      }

      public override bool CanWrite
      {
         get
         {
            return true;
         }
      }

      public override bool CanConvert(Type objectType)
      {
         return objectType == typeof(T);
      }
   }
}
