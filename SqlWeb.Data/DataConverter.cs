using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlWeb.Data
{
   /// <summary>
   /// Maps between the JSON shapes the web service uses and typed .NET values, in both directions,
   /// always formatting and parsing with the invariant culture.
   /// </summary>
   internal static class DataConverter
   {
      /// <summary>
      /// Convert a JSON value into a typed .NET object
      /// </summary>
      /// <param name="value">JSON value as string or null</param>
      /// <param name="meta">SqlWeb metadata</param>
      /// <returns>.NET object</returns>
      public static object UnescapeValue(object value, SqlMeta meta)
      {
         if (value == null)
            return DBNull.Value;

         // The switch keys on the server's native type name, and unsigned columns get the matching
         // unsigned .NET type so their full range fits.
         switch (meta.native_type)
         {
            case "BIT":
               return Convert.ToBoolean(value, CultureInfo.InvariantCulture);

            case "SHORT":
               if (meta.flags.HasFlag(SqlMetaFlags.unsigned))
                  return Convert.ToUInt16(value, CultureInfo.InvariantCulture);
               return Convert.ToInt16(value, CultureInfo.InvariantCulture);

            case "LONG":
               if (meta.flags.HasFlag(SqlMetaFlags.unsigned))
                  return Convert.ToUInt32(value, CultureInfo.InvariantCulture);
               return Convert.ToInt32(value, CultureInfo.InvariantCulture);

            case "LONGLONG":
               if (meta.flags.HasFlag(SqlMetaFlags.unsigned))
                  return Convert.ToUInt64(value, CultureInfo.InvariantCulture);
               return Convert.ToInt64(value, CultureInfo.InvariantCulture);

            case "FLOAT":
               return Convert.ToSingle(value, CultureInfo.InvariantCulture);

            case "DOUBLE":
               return Convert.ToDouble(value, CultureInfo.InvariantCulture);

            case "BLOB":
               // BLOB values arrive as base64 text, so a malformed string throws FormatException
               // here.
               return Convert.FromBase64String(Convert.ToString(value, CultureInfo.InvariantCulture));

            case "DATETIME":
               return Convert.ToDateTime(value, CultureInfo.InvariantCulture);

            case "NUMERIC":
            case "DECIMAL":
            case "NEWDECIMAL":
               return Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            default:
               // TIME, YEAR, CHAR, VARCHAR, SET, ENUM, TEXT, TINYTEXT, MEDIUMTEXT, LONGTEXT, DATE, TIMESTAMP, NULL, GEOMETRY
               // Everything else is string
               string s = Convert.ToString(value, CultureInfo.InvariantCulture);
               // A string-typed column carrying the binary flag is base64 on the wire, the same as
               // BLOB.
               if (meta.flags.HasFlag(SqlMetaFlags.binary))
                  return Convert.FromBase64String(s);
               return s;
         }
      }

      /// <summary>
      /// Convert a .NET object into a string that can be inlined by SqlWeb
      /// For example, datetime goes into 'yyyy-MM-dd HH:mm:ss.ffffff' where time is SQL time
      /// </summary>
      /// <param name="oValue">Primitive system object</param>
      /// <returns></returns>
      public static string EscapeValue(object oValue)
      {
         // Null and DBNull both become the bare word null rather than a quoted string.
         if (oValue == null || oValue == DBNull.Value)
            return "null";

         // Dispatch is by the runtime type's short name, so any type not listed falls through to
         // ToString() with the invariant culture.
         switch (oValue.GetType().Name)
         {
            case "String":
               return "\"" + EscapeString((string)oValue) + "\"";

            case "Char":
               return "\"" + EscapeString(oValue.ToString()) + "\"";

            case "Boolean":
               // Booleans are sent as the words yes and no, never as 1 or 0.
               if ((bool)oValue)
                  return "yes";
               return "no";

            case "DateTime":
               // The colons are escaped so that a custom time separator can never replace them,
               // and six fractional digits keep microseconds, e.g. 2020-01-02 03:04:05.123456.
               return "'" + ((DateTime)oValue).ToString("yyyy-MM-dd HH\\:mm\\:ss.ffffff",
                  CultureInfo.InvariantCulture) + "'";

            case "Byte[]":
               return "x'" + BytesToHex((byte[])oValue) + "'";

            case "Guid":
               // Guid.ToByteArray puts the first three fields in little-endian order, so this hex
               // differs from the Guid's string form.
               return "x'" + BytesToHex(((Guid)oValue).ToByteArray()) + "'";

            case "Double":
               {
                  double d = (double)oValue;
                  // Infinity and NaN have no numeric literal, so they are rejected before
                  // formatting.
                  if (double.IsInfinity(d) || double.IsNegativeInfinity(d) || double.IsNaN(d))
                     throw new SqlWebException("Only finite parameter values are supported.", -1);
                  // G17 for double and G9 for float are the shortest formats that always
                  // round-trip the exact binary value.
                  return d.ToString("G17", CultureInfo.InvariantCulture);
               }

            case "Single":
               {
                  float f = (float)oValue;
                  if (float.IsInfinity(f) || float.IsNegativeInfinity(f) || float.IsNaN(f))
                     throw new SqlWebException("Only finite parameter values are supported.", -1);
                  return f.ToString("G9", CultureInfo.InvariantCulture);
               }

            case "Decimal":
               return ((decimal)oValue).ToString(CultureInfo.InvariantCulture);

            default:
               // Byte, Int16, SByte, Int32, Int64, UInt16, UInt32, UInt64,
               // Object
               return Convert.ToString(oValue, CultureInfo.InvariantCulture);
         }
      }

      /// <summary>
      /// Escape a JSON string
      /// </summary>
      /// <param name="s">Source string</param>
      /// <returns>Escaped string</returns>
      public static string EscapeString(string s)
      {
         // Printable ASCII passes through unchanged, except ? \ ' and " which are always escaped.
         // Everything else, including non-ASCII, becomes a backslash escape.
         StringBuilder sb = new StringBuilder();

         foreach (var cs in s)
         {
            if (cs > 31 && cs < 127 &&
                cs != '?' && cs != '\\' &&
                cs != '\'' && cs != '\"')
            {
               sb.Append(cs);
            }
            else
            {
               // https://www.ecma-international.org/ecma-262/5.1/#sec-7.8.4
               switch (cs)
               {
                  case '\a': sb.Append("\\a"); break; // 7
                  case '\b': sb.Append("\\b"); break; // 8
                  case '\f': sb.Append("\\f"); break; // 12
                  case '\n': sb.Append("\\n"); break; // 10
                  case '\r': sb.Append("\\r"); break; // 13
                  case '\t': sb.Append("\\t"); break; // 9
                  case '\v': sb.Append("\\v"); break; // 11
                  case '\\': sb.Append("\\\\"); break; // 92
                  case '\"': sb.Append("\\\""); break; // 34
                  case '\'': sb.Append("\\\'"); break; // 39
                  case '?': sb.Append("\\?"); break; // 63
                  default: sb.Append(string.Format("\\u{0:X4}", ((int)cs))); break;
               }
            }
         }

         return sb.ToString();
      }

      /// <summary>
      /// Convert a hexdecimal string into a byte array
      /// </summary>
      /// <param name="s">Hex string, padded to a multiple of two</param>
      /// <returns>Byte array</returns>
      public static byte[] HexToBytes(string s)
      {
         // Odd-length input gets a leading zero, so "ABC" is read as 0x0A, 0xBC.
         if (s.Length % 2 != 0)
            s = string.Format("0{0}", s);

         byte b = 0;
         var result = new byte[s.Length / 2];
         for (int i = 0; i < s.Length; ++i)
         {
            char c = s[i];
            // A character that is not a hex digit adds nothing, so it counts as 0 instead of
            // throwing.
            b *= 16;
            if ((c >= '0') && (c <= '9'))
               b += (byte)(c - '0');
            else if ((c >= 'A') && (c <= 'F'))
               b += (byte)(c - 'A' + 10);
            else if ((c >= 'a') && (c <= 'f'))
               b += (byte)(c - 'a' + 10);
            // A byte is complete after every second character, and the accumulator is then reset
            // for the next pair.
            if (i % 2 == 1)
            {
               result[i / 2] = b;
               b = 0;
            }
         }

         return result;
      }

      /// <summary>
      /// Convert bytes into a hex string
      /// </summary>
      /// <param name="bytes">Byte array</param>
      /// <returns>Hex string</returns>
      public static string BytesToHex(byte[] bytes)
      {
         char[] c = new char[bytes.Length * 2];

         for (int i = 0; i < bytes.Length; ++i)
         {
            byte b = ((byte)(bytes[i] >> 4));
            // 0x37 + 10 equals 'A', so nibbles 10 to 15 map to uppercase A to F, and 0 to 9 map to
            // '0' to '9'.
            c[i * 2] = (char)(b > 9 ? b + 0x37 : b + 0x30);
            b = ((byte)(bytes[i] & 0xF));
            c[i * 2 + 1] = (char)(b > 9 ? b + 0x37 : b + 0x30);
         }

         return new string(c);
      }
   }
}
