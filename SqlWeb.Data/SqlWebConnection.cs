/*
 * Represents a SqlWeb endpoint as a DbConnection. Settings live in a connection string builder,
 * and requests go through one RestClient shared by every command from this connection. Open only
 * records the Data Source as the client's base URL and marks the state open; no network call
 * happens until a command executes. Database is read from the builder on each command execution,
 * so ChangeDatabase takes effect for the next query.
 */
using System;
using System.Data;
using System.Data.Common;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;

namespace SqlWeb.Data
{
   public class SqlWebConnection : DbConnection
   {
      private RestClient _client;
      private SqlWebConnectionStringBuilder _builder;
      private ConnectionState _state;

      public SqlWebConnection(string connectionString) : this()
      {
         ConnectionString = connectionString;
      }

      public SqlWebConnection()
      {
         _builder = new SqlWebConnectionStringBuilder();
         _client = new RestClient();

         // The default handlers are replaced by Newtonsoft with DateParseHandling.None, so
         // date-like strings in rows stay strings until DataConverter converts them according to
         // their column type.
         _client.ClearHandlers();
         _client.UseNewtonsoftJson(new JsonSerializerSettings() { DateParseHandling = DateParseHandling.None });
         // Every request sent through this client carries API version 2 in this header.
         _client.AddDefaultHeader("Api-Version", "2");
         
         _state = ConnectionState.Closed;
      }

      protected override DbTransaction BeginDbTransaction(System.Data.IsolationLevel isolationLevel)
      {
         return new SqlWebTransaction(this, isolationLevel);
      }

      public override void ChangeDatabase(string databaseName)
      {
         _builder["Database"] = databaseName;
      }

      public override void Close()
      {
         // Closing only changes the state; the client and its base URL are kept.
         if(this._state == ConnectionState.Open)
            this._state = ConnectionState.Closed;
      }

      public override string ConnectionString
      {
         get
         {
            return this._builder.ConnectionString;
         }
         set
         {
            this._builder.ConnectionString = value;
         }
      }

      protected override DbCommand CreateDbCommand()
      {
         return new SqlWebCommand(string.Empty, this);
      }

      public override string DataSource
      {
         get
         {
            return Convert.ToString(this._builder["Data Source"]);
         }
      }

      public override string Database
      {
         get
         {
            object database;
            // A connection string without a Database key sends an empty database name.
            this._builder.TryGetValue("Database", out database);
            return Convert.ToString(database);
         }
      }

      public override void Open()
      {
         // Opening an already open connection does nothing, so a changed Data Source is picked up
         // only after Close and then Open.
         if (this._state == ConnectionState.Closed)
         {
            _client.BaseUrl = new Uri(this.DataSource);
            this._state = ConnectionState.Open;
         }
      }

      public override string ServerVersion
      {
         get
         {
            return string.Empty;
         }
      }

      public override System.Data.ConnectionState State
      {
         get
         {
            return _state;
         }
      }

      internal RestClient Client
      {
         get
         {
            return _client;
         }
      }
   }
}
