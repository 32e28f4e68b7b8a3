/*
 * Records which point of sale a client is assigned to and tells whether any assignment exists,
 * each call on its own connection. Create adds a row without checking for an existing one.
 */
using System.Data.SqlClient;
using GST.Core.FWK.DataAccess;
using GST.Core.AccessControl;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// The point of sale a client belongs to.
    /// </summary>
    public static class ClientPointSale
    {
        public static void Create(int idPointSale, long idClient)
        {
            new MsSQLServer(DataAccess.DSN).Execute("INSERT INTO ClientPointSale (IdClient, IdPointSale, DateAssign) VALUES (@IdClient, @IdPointSale, CURRENT_TIMESTAMP)",
                new SqlParameter("@IdClient", idClient), new SqlParameter("@IdPointSale", idPointSale));
        }

        public static bool IsAsigned(long idClient)
        {
            // GetScalar returns null both when there is no row and when IdPointSale is NULL, so
            // both count as not assigned. If several rows match, the first one returned decides.
            return new MsSQLServer(DataAccess.DSN).GetScalar("SELECT IdPointSale FROM ClientPointSale WHERE IdClient = @IdClient",
                new SqlParameter("@IdClient", idClient)) != null;
        }
    }
}
