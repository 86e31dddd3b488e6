/*
 * Keeps the connection and isolation level a transaction was begun with, and reports them back.
 * Commit and Rollback have empty bodies, so calling them changes nothing on the connection.
 */
using System.Data;
using System.Data.Common;

namespace SqlWeb.Data
{
    public class SqlWebTransaction : DbTransaction
    {
        private readonly SqlWebConnection _connection;
        private readonly IsolationLevel _level;

        internal SqlWebTransaction(SqlWebConnection connection, IsolationLevel level)
        {
            _connection = connection;
            _level = level;
        }

        public override void Commit()
        {
        }

        protected override DbConnection DbConnection { get { return _connection; } }

        public override IsolationLevel IsolationLevel { get { return _level; } }

        public override void Rollback()
        {
        }
    }
}
