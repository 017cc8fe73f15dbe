// Stand-in for System.Data.SqlServerCe.SqlCeException: the error SQL Server CE raises for a missing database, table
// or column; the code matches it by its type's full name.
using System;
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public class SqlCeException : DbException
    {
        public SqlCeException(string message)
            : base(message)
        {
        }
    }
}
