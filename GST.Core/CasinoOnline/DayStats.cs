using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// What happened on one day: the clients who signed up and the account movements made.
    /// </summary>
    public class DayStats
    {
        public DateTime Date { get; set; }
        public int NewClients { get; set; }
        public int Movements { get; set; }

        /// <summary>
        /// The statistics of the day of date (its time is ignored), counted from midnight to midnight.
        /// </summary>
        public static DayStats Load(DateTime date)
        {
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            DayStats stats = new DayStats { Date = date.Date };
            stats.NewClients = Count(ds, "SELECT COUNT(*) FROM Clients WHERE CreateDate >= @From AND CreateDate < @To", stats.Date);
            stats.Movements = Count(ds, "SELECT COUNT(*) FROM MvtGame WHERE TSMvt >= @From AND TSMvt < @To", stats.Date);
            return stats;
        }

        private static int Count(DataServer ds, string sql, DateTime day)
        {
            return Convert.ToInt32(ds.GetScalar(sql, new SqlParameter("@From", day), new SqlParameter("@To", day.AddDays(1))));
        }
    }
}
