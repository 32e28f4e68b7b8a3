using System;
using System.Data.SqlClient;
using GST.Core.FWK.DataAccess;
using GST.Core.AccessControl;

namespace GST.Core.Teller
{
    /// <summary>
    /// A user who makes teller movements, and the point of sale they work at (row of TellerUser).
    /// </summary>
    public class TellerUser
    {
        public string UserName { get; set; }
        public int IdPointSale { get; set; }

        /// <summary>
        /// The teller user, on its own connection; throws when there is none.
        /// </summary>
        public static TellerUser Load(string userName)
        {
            object idPointSale = new MsSQLServer(DataAccess.DSN).GetScalar("SELECT IdPointSale FROM TellerUser WHERE UserName = @UserName",
                new SqlParameter("@UserName", userName));
            if (idPointSale == null) throw new InvalidOperationException("No existe el usuario de caja " + userName);
            return new TellerUser { UserName = userName, IdPointSale = Convert.ToInt32(idPointSale) };
        }
    }
}
