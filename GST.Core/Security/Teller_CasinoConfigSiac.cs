using System;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Security
{
    /// <summary>
    /// The casino's teller setup (row of Teller_CasinoConfigSiac).
    /// </summary>
    public static class Teller_CasinoConfigSiac
    {
        /// <summary>
        /// The business day teller movements are made on: the one set, or else the current date.
        /// </summary>
        public static DateTime DateApplication()
        {
            object date = new MsSQLServer(DataAccess.DSN).GetScalar("SELECT DateApplication FROM Teller_CasinoConfigSiac ORDER BY IdCasino");
            return date == null ? DateTime.Today : Convert.ToDateTime(date).Date;
        }
    }
}
