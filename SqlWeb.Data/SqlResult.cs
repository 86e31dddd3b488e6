/*
 * Holds one server reply as read from JSON: a status, metadata for each column, and rows of raw
 * values; both lists start out empty.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SqlWeb.Data
{
   internal class SqlResult
   {
      [JsonProperty("status")]
      public SqlStatus status;

      [JsonProperty("meta")]
      public List<SqlMeta> meta;

      [JsonProperty("data")]
      public List<object[]> data;

      public SqlResult()
      {
         meta = new List<SqlMeta>();
         data = new List<object[]>();
      }
   }
}
