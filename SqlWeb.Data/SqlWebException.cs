/*
 * Carries a server error message and its number, which becomes the DbException error code.
 */
using System.Data.Common;

namespace SqlWeb.Data
{
    public class SqlWebException : DbException
    {
        public SqlWebException(string error, int errno) : base(error, errno)
        {
        }
    }
}
