/*
 * Runs parameterised SQL on a single SqlConnection owned by each instance. The SQL either
 * auto-commits, with the connection opened per command, or runs inside a transaction that keeps
 * the connection open. Every command goes through Command, which opens the connection and enlists
 * the current transaction. Outside a transaction the connection is closed after Execute and
 * GetScalar, and when the returned reader is disposed. BeginTransaction must come before the
 * commands meant to join it, and EndTransaction or AbortTransaccion must follow, since both
 * release the transaction and close the connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace GST.Core.AccessControl
{
    /// <summary>
    /// SQL Server through System.Data.SqlClient. Each instance owns its own connection; outside a
    /// transaction it is opened for each command and closed with its reader.
    /// </summary>
    public class MsSQLServer : DataServer
    {
        private readonly SqlConnection connection;
        /// <summary>
        /// Non-null only between BeginTransaction and EndTransaction or AbortTransaccion. Its null
        /// state is what makes the other methods close the connection after each command.
        /// </summary>
        private SqlTransaction transaction;

        public MsSQLServer(string dsn)
        {
            connection = new SqlConnection(dsn);
        }

        public override void BeginTransaction()
        {
            // A transaction can only start on an open connection, and this one stays open until
            // Finish.
            Open();
            transaction = connection.BeginTransaction();
        }

        public override void EndTransaction()
        {
            if (transaction == null) return;
            transaction.Commit();
            Finish();
        }

        /// <summary>
        /// Rolls back the open transaction; does nothing when none is open.
        /// </summary>
        public override void AbortTransaccion()
        {
            if (transaction == null) return;
            try { transaction.Rollback(); }
            finally { Finish(); }
        }

        public override SqlDataReader GetReaderSQL(string sql)
        {
            return GetReader(sql);
        }

        public override SqlDataReader GetReader(string sql, params SqlParameter[] parameters)
        {
            SqlCommand cmd = Command(sql, parameters);
            try
            {
                // Outside a transaction, CloseConnection ties the connection to the reader, so
                // disposing the reader closes it. Inside a transaction the connection must stay
                // open for later commands.
                return cmd.ExecuteReader(transaction == null ? CommandBehavior.CloseConnection : CommandBehavior.Default);
            }
            catch
            {
                // When ExecuteReader fails there is no reader to close the connection, so it is
                // closed here. Inside a transaction it is left open for the rollback.
                if (transaction == null) connection.Close();
                throw;
            }
        }

        public override int Execute(string sql, params SqlParameter[] parameters)
        {
            try { return Command(sql, parameters).ExecuteNonQuery(); }
            finally { if (transaction == null) connection.Close(); }
        }

        public override object GetScalar(string sql, params SqlParameter[] parameters)
        {
            try
            {
                object value = Command(sql, parameters).ExecuteScalar();
                // A null result means either that no row came back or that the first column was
                // NULL.
                return value == DBNull.Value ? null : value;
            }
            finally { if (transaction == null) connection.Close(); }
        }

        private SqlCommand Command(string sql, SqlParameter[] parameters)
        {
            Open();
            SqlCommand cmd = new SqlCommand(sql, connection, transaction);
            foreach (SqlParameter p in parameters)
            {
                // ADO.NET treats a parameter whose Value is null as not supplied, so nulls become
                // DBNull. This changes the caller's parameter objects in place.
                if (p.Value == null) p.Value = DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        private void Open()
        {
            if (connection.State != ConnectionState.Open) connection.Open();
        }

        private void Finish()
        {
            transaction.Dispose();
            transaction = null;
            connection.Close();
        }
    }
}
