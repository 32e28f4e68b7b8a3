using System.Data.SqlClient;

namespace GST.Core.AccessControl
{
    /// <summary>
    /// A connection to the database, with at most one open transaction.
    /// </summary>
    public abstract class DataServer
    {
        public abstract void BeginTransaction();
        public abstract void EndTransaction();
        public abstract void AbortTransaccion();
        public abstract SqlDataReader GetReaderSQL(string sql);
        public abstract SqlDataReader GetReader(string sql, params SqlParameter[] parameters);
        public abstract int Execute(string sql, params SqlParameter[] parameters);
        public abstract object GetScalar(string sql, params SqlParameter[] parameters);
    }
}
