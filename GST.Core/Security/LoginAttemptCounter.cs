/*
 * Keeps one ClientLoginAttempts row for each client, holding the number of failed logins in a row.
 * RegisterFailedLogin raises that count, or creates the row, and reports whether the limit has
 * been reached. ResetLoginAttempts deletes the row, so the next failure starts again at one. Each
 * call opens its own DataServer on the shared DSN.
 */
using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Security
{
    /// <summary>
    /// Counts a client's failed logins in a row.
    /// </summary>
    public static class LoginAttemptCounter
    {
        public static void ResetLoginAttempts(long idClient)
        {
            new MsSQLServer(DataAccess.DSN).Execute("DELETE FROM ClientLoginAttempts WHERE IdClient = @IdClient", new SqlParameter("@IdClient", idClient));
        }

        /// <summary>
        /// Adds one failed login; true when the client has reached maxAttempts.
        /// </summary>
        public static bool RegisterFailedLogin(long idClient, short maxAttempts)
        {
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            SqlParameter id = new SqlParameter("@IdClient", idClient);
            // Execute returns the number of rows affected. Zero means the client has no row yet,
            // so the first failure inserts one with Attempts set to 1.
            if (ds.Execute("UPDATE ClientLoginAttempts SET Attempts = Attempts + 1, LastAttempt = CURRENT_TIMESTAMP WHERE IdClient = @IdClient", id) == 0)
            {
                ds.Execute("INSERT INTO ClientLoginAttempts (IdClient, Attempts, LastAttempt) VALUES (@IdClient, 1, CURRENT_TIMESTAMP)", new SqlParameter("@IdClient", idClient));
            }
            // The count is read back after the write. With maxAttempts 3, the third failure reads
            // 3 and returns true, and later failures keep returning true until a reset.
            return Convert.ToInt32(ds.GetScalar("SELECT Attempts FROM ClientLoginAttempts WHERE IdClient = @IdClient", new SqlParameter("@IdClient", idClient))) >= maxAttempts;
        }
    }
}
