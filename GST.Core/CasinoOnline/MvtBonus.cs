/*
 * Tracks bonus movements: one MvtBonus row per bonus given to a client, joined to Bonus for its
 * name and terms. Create inserts a movement in INICIAL, Confirm moves it to ACTIVO and makes its
 * amount current, and Cancel moves it to CANCELADO and zeroes the current amount. The loaders read
 * movements back through a caller's data server. Status is stored and read as the enum member's
 * name, so renaming a member breaks reading the stored rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// A bonus assigned to a client, and what has been played of it.
    /// </summary>
    public class MvtBonus
    {
        public enum enStatus
        {
            INICIAL,
            PENDIENTE_CONFIRMAR,
            ACTIVO,
            FINALIZADO,
            CANCELADO
        }

        /// <summary>
        /// Ends in WHERE so that each loader appends only its own condition and ordering.
        /// </summary>
        private const string SelectMvt = "SELECT m.*, b.Name, b.Terms FROM MvtBonus m INNER JOIN Bonus b ON b.IdBonus = m.IdBonus WHERE ";

        public int NoMvt { get; set; }
        public int IdBonus { get; set; }
        public long IdClient { get; set; }
        public string Name { get; set; }
        public string Terms { get; set; }
        public enStatus Status { get; set; }
        public DateTime DateAssign { get; set; }
        public decimal Amount { get; set; }
        public decimal AmountCurrent { get; set; }
        public decimal AmountFree { get; set; }
        public decimal AmountPlay { get; set; }
        public bool MayCancel { get; set; }

        /// <summary>
        /// The client's bonus in play, or one with NoMvt 0 when there is none.
        /// </summary>
        public static MvtBonus LoadActive(long idClient, DataServer ds)
        {
            // Sorted newest first by NoMvt, so when several bonuses are active the latest one is
            // returned.
            using (SqlDataReader dr = ds.GetReader(SelectMvt + "m.IdClient = @IdClient AND m.Status = @Status ORDER BY m.NoMvt DESC",
                new SqlParameter("@IdClient", idClient), new SqlParameter("@Status", enStatus.ACTIVO.ToString())))
            {
                // The empty movement has NoMvt 0, Status INICIAL and zero amounts.
                return dr.Read() ? Read(dr) : new MvtBonus();
            }
        }

        public static List<MvtBonus> LoadAll(long idClient, DataServer ds)
        {
            List<MvtBonus> movements = new List<MvtBonus>();
            using (SqlDataReader dr = ds.GetReader(SelectMvt + "m.IdClient = @IdClient ORDER BY m.NoMvt", new SqlParameter("@IdClient", idClient)))
            {
                while (dr.Read()) movements.Add(Read(dr));
            }
            return movements;
        }

        /// <summary>
        /// The movement; throws when there is none.
        /// </summary>
        public static MvtBonus LoadMvt(int noMvt, DataServer ds)
        {
            // Filters on NoMvt alone, and only the first row read is used.
            using (SqlDataReader dr = ds.GetReader(SelectMvt + "m.NoMvt = @NoMvt", new SqlParameter("@NoMvt", noMvt)))
            {
                if (!dr.Read()) throw new ArgumentException("No existe el movimiento de bono " + noMvt);
                return Read(dr);
            }
        }

        /// <summary>
        /// The client accepts the bonus: its amount becomes playable.
        /// </summary>
        public static void Confirm(int noMvt)
        {
            SetStatus(noMvt, enStatus.ACTIVO, "AmountCurrent = Amount, ");
        }

        public static void Cancel(int noMvt)
        {
            SetStatus(noMvt, enStatus.CANCELADO, "AmountCurrent = 0, ");
        }

        /// <summary>
        /// Assigns the bonus to the client for a deposit of amount, on its own connection: a new
        /// movement waiting for the client's acceptance (INICIAL) of the bonus's percentage of
        /// the deposit, at most its MaxAmount, to be played (AmountFree) once before it is freed.
        /// </summary>
        public static void Create(int idBonus, long idClient, decimal amount, string obs)
        {
            Bonus bonus = Bonus.Load(idBonus, true);
            if (bonus == null) throw new ArgumentException("No existe el bono " + idBonus);
            // Percentage is a percent of the deposit, and a bonus without one gives the whole
            // deposit. For example, a deposit of 333.33 at 15 gives 49.9995, which rounds to
            // 50.00, because the midpoint rule rounds away from zero.
            decimal bonusAmount = Math.Round(amount * (bonus.Percentage ?? 100) / 100, 2, MidpointRounding.AwayFromZero);
            // For example, 1000 at 15 gives 150.00, which is cut to 100 when MaxAmount is 100.
            if (bonus.MaxAmount != null && bonusAmount > bonus.MaxAmount.Value) bonusAmount = bonus.MaxAmount.Value;
            // The same @Amount value fills both Amount and AmountFree. AmountCurrent is not set
            // here; Confirm later copies Amount into it.
            new MsSQLServer(DataAccess.DSN).Execute("INSERT INTO MvtBonus (IdBonus, IdClient, Status, DateAssign, Amount, AmountFree, Obs) VALUES (@IdBonus, @IdClient, @Status, CURRENT_TIMESTAMP, @Amount, @Amount, @Obs)",
                new SqlParameter("@IdBonus", idBonus), new SqlParameter("@IdClient", idClient), new SqlParameter("@Status", enStatus.INICIAL.ToString()),
                new SqlParameter("@Amount", bonusAmount), new SqlParameter("@Obs", obs));
        }

        private static void SetStatus(int noMvt, enStatus status, string amounts)
        {
            // The amounts fragment is placed into the SQL text just before Status, so it must end
            // in a comma and a space; the callers pass fixed text. An unknown NoMvt changes
            // nothing and raises no error.
            new MsSQLServer(DataAccess.DSN).Execute("UPDATE MvtBonus SET " + amounts + "Status = @Status WHERE NoMvt = @NoMvt",
                new SqlParameter("@Status", status.ToString()), new SqlParameter("@NoMvt", noMvt));
        }

        private static MvtBonus Read(SqlDataReader dr)
        {
            // Enum.Parse throws on a status text that is not a member name, and Convert throws on
            // NULL in any numeric, date or flag column. Name and Terms become empty strings when
            // NULL.
            return new MvtBonus
            {
                NoMvt = Convert.ToInt32(dr["NoMvt"]),
                IdBonus = Convert.ToInt32(dr["IdBonus"]),
                IdClient = Convert.ToInt64(dr["IdClient"]),
                Name = dr["Name"].ToString(),
                Terms = dr["Terms"].ToString(),
                Status = (enStatus)Enum.Parse(typeof(enStatus), dr["Status"].ToString()),
                DateAssign = Convert.ToDateTime(dr["DateAssign"]),
                Amount = Convert.ToDecimal(dr["Amount"]),
                AmountCurrent = Convert.ToDecimal(dr["AmountCurrent"]),
                AmountFree = Convert.ToDecimal(dr["AmountFree"]),
                AmountPlay = Convert.ToDecimal(dr["AmountPlay"]),
                MayCancel = Convert.ToBoolean(dr["MayCancel"])
            };
        }
    }
}
