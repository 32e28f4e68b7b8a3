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
        /// <summary>Ages (in years) the bonus is for; null: no limit.</summary>
        public int? MinAge { get; set; }
        public int? MaxAge { get; set; }
        /// <summary>The sex (EnClientSex character) the bonus is for; null: anyone.</summary>
        public string TargetSex { get; set; }
        /// <summary>The least deposit that activates the bonus; null: any.</summary>
        public decimal? MinAmountPay { get; set; }
        /// <summary>What the bonus gives, in percent of the deposit (null: 100), at most MaxAmount.</summary>
        public decimal? Percentage { get; set; }
        public decimal? MaxAmount { get; set; }

        public static List<Bonus> LoadAll()
        {
            List<Bonus> bonuses = new List<Bonus>();
            using (SqlDataReader dr = new MsSQLServer(DataAccess.DSN).GetReader("SELECT * FROM Bonus ORDER BY IdBonus"))
            {
                while (dr.Read())
                {
                    bonuses.Add(Read(dr));
                }
            }
            return bonuses;
        }

        /// <summary>
        /// The bonus, on its own connection; null when there is none or, unless withDisabled, when
        /// it is not enabled or not within its assignment dates.
        /// </summary>
        public static Bonus Load(int idBonus, bool withDisabled)
        {
            using (SqlDataReader dr = new MsSQLServer(DataAccess.DSN).GetReader("SELECT * FROM Bonus WHERE IdBonus = @IdBonus", new SqlParameter("@IdBonus", idBonus)))
            {
                if (!dr.Read()) return null;
                Bonus bonus = Read(dr);
                if (!withDisabled && (bonus.Status != enStatus.Enabled || DateTime.Now < bonus.AssignStartDate || DateTime.Now > bonus.AssignEndDate)) return null;
                return bonus;
            }
        }

        /// <summary>
        /// Whether a deposit of amount by the client (read through da) activates the bonus: the
        /// client is of its ages and sex and the deposit reaches its least amount.
        /// </summary>
        public bool CheckBonusForActivar(DataServer da, long idClient, decimal amount)
        {
            GST.Core.Security.Client client = GST.Core.Security.Client.LoadClientByID(idClient, da);
            return CheckTargetsAge(client.BirthDate) && CheckTargetsSex(client.Gender) && (MinAmountPay == null || amount >= MinAmountPay.Value);
        }

        /// <summary>
        /// Whether someone born on birthDate is of the ages the bonus is for (unknown: only when it
        /// has no limit).
        /// </summary>
        public bool CheckTargetsAge(DateTime? birthDate)
        {
            if (MinAge == null && MaxAge == null) return true;
            if (birthDate == null) return false;
            DateTime today = DateTime.Today;
            int age = today.Year - birthDate.Value.Year - (birthDate.Value.Date > today.AddYears(-(today.Year - birthDate.Value.Year)) ? 1 : 0);
            return (MinAge == null || age >= MinAge.Value) && (MaxAge == null || age <= MaxAge.Value);
        }

        public bool CheckTargetsSex(GST.Core.Security.EnClientSex sex)
        {
            return string.IsNullOrEmpty(TargetSex) || TargetSex[0] == (char)sex;
        }

        private static decimal? NullableDecimal(object value)
        {
            return value == DBNull.Value ? (decimal?)null : Convert.ToDecimal(value);
        }

        private static Bonus Read(SqlDataReader dr)
        {
            return new Bonus
            {
                IdBonus = Convert.ToInt32(dr["IdBonus"]),
                Name = dr["Name"].ToString(),
                Terms = dr["Terms"].ToString(),
                BonusCode = dr["BonusCode"].ToString(),
                Type = (enType)Enum.Parse(typeof(enType), dr["Type"].ToString()),
                Status = (enStatus)Enum.Parse(typeof(enStatus), dr["Status"].ToString()),
                AssignStartDate = Convert.ToDateTime(dr["AssignStartDate"]),
                AssignEndDate = Convert.ToDateTime(dr["AssignEndDate"]),
                IdPointSale = dr["IdPointSale"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["IdPointSale"]),
                MinAge = dr["MinAge"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["MinAge"]),
                MaxAge = dr["MaxAge"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["MaxAge"]),
                TargetSex = dr["TargetSex"] == DBNull.Value ? null : dr["TargetSex"].ToString(),
                MinAmountPay = NullableDecimal(dr["MinAmountPay"]),
                Percentage = NullableDecimal(dr["Percentage"]),
                MaxAmount = NullableDecimal(dr["MaxAmount"])
            };
        }
    }
}
