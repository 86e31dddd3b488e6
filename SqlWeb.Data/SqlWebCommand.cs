/*
 * Runs a query against the SqlWeb service over HTTP as a DbCommand. Each Execute call builds a
 * JSON POST from the connection's current database, the query text, and every parameter rendered
 * to a string by DataConverter.EscapeValue. It sends this through the connection's shared
 * RestClient and turns transport, HTTP and SQL errors into exceptions, checked in that order. The
 * data reader, the row count and the scalar result are all taken from the same SqlResult.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Net;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Extensions;

namespace SqlWeb.Data
{
   public class SqlWebCommand : DbCommand
   {
      private SqlWebConnection _connection;
      private SqlWebParameterCollection _parameters;

      public SqlWebCommand(string cmdText, SqlWebConnection connection)
         : this()
      {
         CommandText = cmdText;
         _connection = connection;
      }

      public SqlWebCommand()
      {
         _parameters = new SqlWebParameterCollection();
      }

      public override void Cancel()
      {
         throw new NotImplementedException();
      }

      private class PostData
      {
         [JsonProperty("database")]
         public string Database { get; set; }

         [JsonProperty("query")]
         public string Query { get; set; }

         [JsonProperty("parameters")]
         public Dictionary<string, string> Parameters { get; set; }
      }

      public override string CommandText
      {
         get; set;
      }

      public override int CommandTimeout
      {
         get; set;
      }

      public override CommandType CommandType
      {
         get; set;
      }

      public override UpdateRowSource UpdatedRowSource
      {
         get; set;
      }

      protected override DbParameter CreateDbParameter()
      {
         return new SqlWebParameter();
      }

      protected override DbConnection DbConnection
      {
         get
         {
            return _connection;
         }
         set
         {
            _connection = (SqlWebConnection)value;
         }
      }

      protected override DbParameterCollection DbParameterCollection
      {
         get { return _parameters; }
      }

      protected override DbTransaction DbTransaction
      {
         get; set;
      }

      public override bool DesignTimeVisible
      {
         get
         {
            return false;
         }
         set
         {
         }
      }

      private IRestResponse<SqlResult> GetResponse()
      {
         RestClient client = _connection.Client;

         RestRequest request = new RestRequest(Method.POST);
         request.UseDefaultCredentials = true;

         // For TableDirect, CommandText is a table name: its backticks are doubled and the name is
         // quoted, so a`b becomes Select * From `a``b`.
         string sqlCmd = (CommandType == CommandType.TableDirect)
            ? string.Format("Select * From `{0}`", (CommandText ?? string.Empty).Replace("`", "``"))
            : CommandText;

         Dictionary<string, string> sqlParameters = new Dictionary<string, string>();
         foreach (DbParameter parameter in this.Parameters)
            sqlParameters.Add(parameter.ParameterName, DataConverter.EscapeValue(parameter.Value));

         PostData postData = new PostData()
         {
            Database = _connection.Database,
            Query = sqlCmd,
            Parameters = sqlParameters
         };

         request.AddJsonBody(postData);

         var response = client.Execute<SqlResult>(request);

         // A request that did not complete, for example through a network failure or timeout,
         // raises a WebException before the HTTP status is read, since no status code exists then.
         if (response.ResponseStatus != ResponseStatus.Completed)
            throw response.ResponseStatus.ToWebException();

         if (response.StatusCode != HttpStatusCode.OK)
            throw new WebException(response.StatusDescription, WebExceptionStatus.ProtocolError);

         return response;
      }

      private SqlResult GetResponseData()
      {
         SqlResult result = GetResponse().Data;
         SqlStatus status = result.status;
         // A reply that arrived with HTTP 200 can still carry a SQL error; a nonzero errno raises
         // SqlWebException with the server's message and number.
         if (status.errno != 0)
            throw new SqlWebException(status.error, status.errno);
         return result;
      }

      protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
      {
         return new SqlWebDataReader(GetResponseData());
      }

      public override int ExecuteNonQuery()
      {
         // The returned count is the number of rows in data, not a separate affected-rows figure.
         return GetResponseData().data.Count;
      }

      public override object ExecuteScalar()
      {
         SqlResult result = GetResponseData();

         List<object[]> qdata = result.data;
         if(qdata.Count > 0)
         {
            // The first column's metadata picks the .NET type. A SQL NULL in that cell comes back
            // as DBNull.Value, while a result with no rows returns null.
            SqlMeta meta = result.meta[0];
            return DataConverter.UnescapeValue(qdata[0][0], meta);
         }

         return null;
      }

      public override void Prepare()
      {
         
      }
   }
}
