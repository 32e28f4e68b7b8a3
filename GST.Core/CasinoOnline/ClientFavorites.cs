using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// The games a client marked as favourite.
    /// </summary>
    public static class ClientFavorites
    {
        /// <summary>
        /// Marks the game as a favourite of the client; does nothing when it already is one or when
        /// the client or the game does not exist.
        /// </summary>
        public static void Insert(long idClient, int idMachine)
        {
            new MsSQLServer(DataAccess.DSN).Execute(@"INSERT INTO LANDETIX_ClientFavorites (IdClient, IdMachine, DateAdd)
SELECT c.IdClient, g.IdMachine, CURRENT_TIMESTAMP FROM Clients c, LANDETIX_Games g
WHERE c.IdClient = @IdClient AND g.IdMachine = @IdMachine
AND NOT EXISTS (SELECT 1 FROM LANDETIX_ClientFavorites f WHERE f.IdClient = @IdClient AND f.IdMachine = @IdMachine)",
                new SqlParameter("@IdClient", idClient), new SqlParameter("@IdMachine", idMachine));
        }

        public static void Delete(long idClient, int idMachine)
        {
            new MsSQLServer(DataAccess.DSN).Execute("DELETE FROM LANDETIX_ClientFavorites WHERE IdClient = @IdClient AND IdMachine = @IdMachine",
                new SqlParameter("@IdClient", idClient), new SqlParameter("@IdMachine", idMachine));
        }
    }
}
