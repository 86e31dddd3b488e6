/*
 * Lets code working through DbProviderFactory create this provider's commands and connections; no
 * other factory members are overridden.
 */
using System.Data.Common;

namespace SqlWeb.Data
{
    public class SqlWebFactory : DbProviderFactory
    {
        public override DbCommand CreateCommand()
        {
            return new SqlWebCommand();
        }

        public override DbConnection CreateConnection()
        {
            return new SqlWebConnection();
        }
    }
}
