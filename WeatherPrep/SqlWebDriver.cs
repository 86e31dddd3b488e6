/*
 * Lets NHibernate open connections and commands through SqlWeb.Data. The three prefix properties
 * make NHibernate write parameters as ":p0" both in the SQL text and in the parameter names.
 */
using System.Data.Common;
using NHibernate.Driver;
using SqlWeb.Data;

namespace WeatherPrep
{
    /// <summary>
    /// NHibernate driver that sends its commands through SqlWeb.Data, with named : parameters.
    /// </summary>
    public class SqlWebDriver : DriverBase
    {
        public override DbConnection CreateConnection()
        {
            return new SqlWebConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqlWebCommand();
        }

        public override bool UseNamedPrefixInSql
        {
            get { return true; }
        }

        public override bool UseNamedPrefixInParameter
        {
            get { return true; }
        }

        public override string NamedPrefix
        {
            get { return ":"; }
        }
    }
}
