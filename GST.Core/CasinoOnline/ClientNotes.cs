/*
 * Appends a note to a client's record on a new connection of its own, so it never joins a caller's
 * transaction. The note's date is the database server's time, and a null note or user is stored as
 * NULL.
 */
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// The notes kept on a client's record.
    /// </summary>
    public static class ClientNotes
    {
        public static void Insert(long idClient, string note, string user)
        {
            new MsSQLServer(DataAccess.DSN).Execute("INSERT INTO ClientNotes (IdClient, Note, UserName, DateNote) VALUES (@IdClient, @Note, @UserName, CURRENT_TIMESTAMP)",
                new SqlParameter("@IdClient", idClient), new SqlParameter("@Note", note), new SqlParameter("@UserName", user));
        }
    }
}
