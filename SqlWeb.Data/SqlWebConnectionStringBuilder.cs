/*
 * Adds no keys of its own; SqlWebConnection reads Data Source and Database as plain keys.
 */
using System.Data.Common;

namespace SqlWeb.Data
{
   public class SqlWebConnectionStringBuilder : DbConnectionStringBuilder
   {
      public SqlWebConnectionStringBuilder(string connectionString) : this()
      {
         ConnectionString = connectionString;
      }

      public SqlWebConnectionStringBuilder()
      {
      }
   }
}
