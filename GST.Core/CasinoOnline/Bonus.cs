using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// A bonus the casino offers: on a first deposit, or to whoever gives its code.
    /// </summary>
    public class Bonus
    {
        public enum enType
        {
            BonusWelcome = 1, Start = 1, FirstDeposit = 1,
            BonusRequest = 2, Code = 2, BonusCode = 2, CODE = 2
        }

        public enum enStatus
        {
            Enabled = 1, Activo = 1, ACTIVE = 1,
            Disabled = 2
        }

        public int IdBonus { get; set; }
        public string Name { get; set; }
        public string Terms { get; set; }
        public string BonusCode { get; set; }
        public enType Type { get; set; }
        public enStatus Status { get; set; }
        public DateTime AssignStartDate { get; set; }
        public DateTime AssignEndDate { get; set; }
        public int? IdPointSale { get; set; }

        public static List<Bonus> LoadAll()
        {
            List<Bonus> bonuses = new List<Bonus>();
            using (SqlDataReader dr = new MsSQLServer(DataAccess.DSN).GetReader("SELECT * FROM Bonus ORDER BY IdBonus"))
            {
                while (dr.Read())
                {
                    bonuses.Add(new Bonus
                    {
                        IdBonus = Convert.ToInt32(dr["IdBonus"]),
                        Name = dr["Name"].ToString(),
                        Terms = dr["Terms"].ToString(),
                        BonusCode = dr["BonusCode"].ToString(),
                        Type = (enType)Enum.Parse(typeof(enType), dr["Type"].ToString()),
                        Status = (enStatus)Enum.Parse(typeof(enStatus), dr["Status"].ToString()),
                        AssignStartDate = Convert.ToDateTime(dr["AssignStartDate"]),
                        AssignEndDate = Convert.ToDateTime(dr["AssignEndDate"]),
                        IdPointSale = dr["IdPointSale"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["IdPointSale"])
                    });
                }
            }
            return bonuses;
        }
    }
}
