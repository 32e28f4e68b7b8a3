using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// A client's balance in one game. A client without a row has a balance of zero.
    /// </summary>
    public class Balance
    {
        public short IdGame { get; set; }
        public long IdClient { get; set; }
        public decimal Amount { get; set; }
        public decimal? AmountBloqued { get; set; }
        public DateTime TSMvt { get; set; }

        public static Balance Load(short idGame, long idClient, DataServer ds = null)
        {
            Balance balance = new Balance { IdGame = idGame, IdClient = idClient };
            ds = ds ?? new MsSQLServer(DataAccess.DSN);
            using (SqlDataReader dr = ds.GetReader("SELECT Amount, AmountBloqued, TSMvt FROM Balance WHERE IdGame = @IdGame AND IdClient = @IdClient",
                new SqlParameter("@IdGame", idGame), new SqlParameter("@IdClient", idClient)))
            {
                if (dr.Read())
                {
                    balance.Amount = Convert.ToDecimal(dr["Amount"]);
                    balance.AmountBloqued = dr["AmountBloqued"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dr["AmountBloqued"]);
                    balance.TSMvt = Convert.ToDateTime(dr["TSMvt"]);
                }
            }
            return balance;
        }

        /// <summary>
        /// Adds Amount, the signed movement, to the stored balance (creating the row when the
        /// client had none) and stamps it with TSMvt.
        /// </summary>
        public void Update(DataServer ds)
        {
            if (TSMvt == default(DateTime)) TSMvt = DateTime.Now;
            if (ds.Execute("UPDATE Balance SET Amount = Amount + @Amount, TSMvt = @TSMvt WHERE IdGame = @IdGame AND IdClient = @IdClient", Parameters()) == 0)
            {
                ds.Execute("INSERT INTO Balance (IdGame, IdClient, Amount, TSMvt) VALUES (@IdGame, @IdClient, @Amount, @TSMvt)", Parameters());
            }
        }

        /// <summary>
        /// The same as Update; the name some callers use.
        /// </summary>
        public void UpdateNonBlock(DataServer ds)
        {
            Update(ds);
        }

        private SqlParameter[] Parameters()
        {
            return new[] { new SqlParameter("@IdGame", IdGame), new SqlParameter("@IdClient", IdClient),
                new SqlParameter("@Amount", Amount), new SqlParameter("@TSMvt", TSMvt) };
        }
    }
}
