using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// The account part of a movement (row of MvtGameAccount, keyed by NoMvtGame): who carried it
    /// and in which state it is.
    /// </summary>
    public class MvtGameAccount
    {
        /// <summary>
        /// States of a movement (stored as their number). Names used by different callers for the
        /// same state share a value.
        /// </summary>
        public enum enStatus
        {
            /// <summary>Made and not settled yet: a deposit awaiting its payment, or a withdrawal
            /// (already taken off the balance) that the client may still cancel.</summary>
            Pending = 1,
            Realized = 1,
            inProcess = 1,
            Iniciado = 1,
            /// <summary>A withdrawal that waits for approval before it is paid.</summary>
            PendingForPays = 2,
            /// <summary>Settled: the amount is on the balance.</summary>
            Active = 3,
            Normal = 3,
            Balanced = 3,
            Autorizado = 3,
            Approved = 3,
            /// <summary>Cancelled, refunded or rejected.</summary>
            Cancel = 4,
            Refunded = 4,
            Cancelled = 4,
            /// <summary>The payment failed; the balance was not touched.</summary>
            Error = 5,
            /// <summary>A card payment returned to the card by the gateway (the refund movement).</summary>
            PagoTarjeta = 6,
            /// <summary>A card deposit whose refund has been asked of the gateway.</summary>
            CheckedDCoordinator = 7
        }

        public int NoMvtGame { get; set; }
        public string Provider { get; set; }
        public enStatus Status { get; set; }
        public DateTime? DateTimeCancel { get; set; }
        public string Obs { get; set; }
        /// <summary>The teller movement that accounts for it; 0 when none.</summary>
        public int NoMvtTeller { get; set; }
        public string NroCard { get; set; }

        /// <summary>
        /// Inserts the row of movement noMvtGame.
        /// </summary>
        public void Create(int noMvtGame, DataServer ds)
        {
            NoMvtGame = noMvtGame;
            ds.Execute(@"INSERT INTO MvtGameAccount (NoMvtGame, Provider, Status, DateTimeCancel, Obs, NoMvtTeller, NroCard)
VALUES (@NoMvtGame, @Provider, @Status, @DateTimeCancel, @Obs, @NoMvtTeller, @NroCard)", Parameters());
        }

        /// <summary>
        /// Saves the row; inserts it when the movement had none.
        /// </summary>
        public void Update(DataServer ds)
        {
            if (ds.Execute(@"UPDATE MvtGameAccount SET Provider = @Provider, Status = @Status, DateTimeCancel = @DateTimeCancel, Obs = @Obs,
 NoMvtTeller = @NoMvtTeller, NroCard = @NroCard WHERE NoMvtGame = @NoMvtGame", Parameters()) == 0)
            {
                Create(NoMvtGame, ds);
            }
        }

        /// <summary>
        /// The account part of movement noMvtGame, or null when it has none.
        /// </summary>
        internal static MvtGameAccount Load(int noMvtGame, DataServer ds)
        {
            using (SqlDataReader dr = ds.GetReader("SELECT * FROM MvtGameAccount WHERE NoMvtGame = @NoMvtGame", new SqlParameter("@NoMvtGame", noMvtGame)))
            {
                if (!dr.Read()) return null;
                return new MvtGameAccount
                {
                    NoMvtGame = noMvtGame,
                    Provider = dr["Provider"].ToString(),
                    Status = (enStatus)Convert.ToInt32(dr["Status"]),
                    DateTimeCancel = dr["DateTimeCancel"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dr["DateTimeCancel"]),
                    Obs = dr["Obs"].ToString(),
                    NoMvtTeller = Convert.ToInt32(dr["NoMvtTeller"]),
                    NroCard = dr["NroCard"].ToString()
                };
            }
        }

        private SqlParameter[] Parameters()
        {
            return new[]
            {
                new SqlParameter("@NoMvtGame", NoMvtGame), new SqlParameter("@Provider", Provider), new SqlParameter("@Status", (int)Status),
                new SqlParameter("@DateTimeCancel", (object)DateTimeCancel), new SqlParameter("@Obs", Obs),
                new SqlParameter("@NoMvtTeller", NoMvtTeller), new SqlParameter("@NroCard", NroCard)
            };
        }
    }
}
