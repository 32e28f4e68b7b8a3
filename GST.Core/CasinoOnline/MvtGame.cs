using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;
using GST.Core.Teller;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// A movement of a client's account (row of MvtGame): a deposit, a withdrawal, a refund...
    /// Balance is the client's balance before it; Amount is always positive, the operation tells
    /// which way it goes. Its account part, when it has one, is oMvtGameAccount.
    /// </summary>
    public class MvtGame
    {
        public enum enGame
        {
            Casino_Online_Web = 1
        }

        /// <summary>
        /// Operation ids of the card deposits made through Prisma.
        /// </summary>
        public enum enOperation
        {
            DepTarjDeb = 1013,
            DepTarjCre = 1014
        }

        public int NoMvtGame { get; set; }
        public long IdClient { get; set; }
        public short IdCasino { get; set; }
        public string CasinoID { get; set; }
        public short IdOperation { get; set; }
        public int IdSession { get; set; }
        public int? IdMachine { get; set; }
        public string ProviderGameplayId { get; set; }
        public string ProviderSessionId { get; set; }
        public string ProviderTransaccionId { get; set; }
        public decimal Amount { get; set; }
        public decimal Balance { get; set; }
        public DateTime TSMvt { get; set; }
        public MvtGameAccount oMvtGameAccount { get; set; }

        /// <summary>
        /// Movement noMvtGame with its account part, read on its own connection. When there is no
        /// such movement, the one returned has another NoMvtGame (callers compare).
        /// </summary>
        public static MvtGame Load(int noMvtGame)
        {
            MvtGame mvt = LoadWhere("NoMvtGame = @NoMvtGame", new SqlParameter("@NoMvtGame", noMvtGame));
            return mvt ?? new MvtGame { NoMvtGame = noMvtGame == 0 ? -1 : 0 };
        }

        /// <summary>
        /// The latest movement of operation idOperation carried by the gateway payment whose id
        /// paymentIdHex holds ("0x" and the 8 bytes of the id, lowest first, in hex, padded with
        /// zeros), or null when there is none. The payment id is kept in ProviderSessionId or
        /// ProviderTransaccionId.
        /// </summary>
        public static MvtGame Load(string paymentIdHex, short idOperation)
        {
            if (paymentIdHex == null || paymentIdHex.Length < 18 || !paymentIdHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return null;
            byte[] bytes = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                if (!byte.TryParse(paymentIdHex.Substring(2 + 2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i])) return null;
            }
            string paymentId = BitConverter.ToInt64(bytes, 0).ToString(CultureInfo.InvariantCulture);
            return LoadWhere("IdOperation = @IdOperation AND (ProviderSessionId = @Id OR ProviderTransaccionId = @Id)",
                new SqlParameter("@IdOperation", idOperation), new SqlParameter("@Id", paymentId));
        }

        /// <summary>
        /// Inserts the movement as a new one stamped now and sets NoMvtGame and TSMvt; inserts its
        /// account part too when there is one.
        /// </summary>
        public void Create(DataServer ds)
        {
            TSMvt = DateTime.Now;
            NoMvtGame = Convert.ToInt32(ds.GetScalar(@"INSERT INTO MvtGame (IdClient, IdCasino, CasinoID, IdOperation, IdSession, IdMachine,
 ProviderGameplayId, ProviderSessionId, ProviderTransaccionId, Amount, Balance, TSMvt)
VALUES (@IdClient, @IdCasino, @CasinoID, @IdOperation, @IdSession, @IdMachine, @ProviderGameplayId, @ProviderSessionId,
 @ProviderTransaccionId, @Amount, @Balance, @TSMvt);
SELECT @@IDENTITY", Parameters()));
            if (oMvtGameAccount != null) oMvtGameAccount.Create(NoMvtGame, ds);
        }

        /// <summary>
        /// Saves the movement (all but its number and time) and its account part.
        /// </summary>
        public void Update(DataServer ds)
        {
            ds.Execute(@"UPDATE MvtGame SET IdClient = @IdClient, IdCasino = @IdCasino, CasinoID = @CasinoID, IdOperation = @IdOperation,
 IdSession = @IdSession, IdMachine = @IdMachine, ProviderGameplayId = @ProviderGameplayId, ProviderSessionId = @ProviderSessionId,
 ProviderTransaccionId = @ProviderTransaccionId, Amount = @Amount, Balance = @Balance
WHERE NoMvtGame = @NoMvtGame", Parameters());
            if (oMvtGameAccount != null)
            {
                oMvtGameAccount.NoMvtGame = NoMvtGame;
                oMvtGameAccount.Update(ds);
            }
        }

        /// <summary>
        /// Starts a deposit of amount that the client pays later through a MercadoPago checkout: in
        /// one transaction on ds, the teller movement of the deposit (operation DepositOL, Opened,
        /// made by the teller user Configure.UserCreate at idPointSale, -1 = that user's) and the
        /// client's movement, Pending, of what remains after the operation's tax, linked to it.
        /// email (the payer's) goes in the teller movement's Obs; casinoID and providerTransaccionId
        /// are the movement's. Returns the teller movement's number.
        /// </summary>
        public static int CreateToCTP(long idClient, int idPointSale, decimal amount, string email, string casinoID, string providerTransaccionId,
            out MvtGame mvtGame, DataServer ds)
        {
            TypeOperation operation = new TypeOperation((short)TypeOperation.enOperation.DepositOL, true);
            List<Tax> taxes = Tax.LoadTaxesByOperation(operation.IdOperation);
            decimal taxBase = 0, net = amount, tax = 0;
            if (taxes.Count > 0) Tax.CalcTaxBuy(amount, taxes[0].Percentage / 100, ref taxBase, ref net, ref tax);
            if (idPointSale < 0) idPointSale = TellerUser.Load(Configure.UserCreate).IdPointSale;
            MvtTeller teller = MvtTeller.ForDeposit(operation, amount, taxes.Count > 0 ? taxes[0] : null, tax, net, Configure.UserCreate, idPointSale,
                string.IsNullOrEmpty(email) ? string.Empty : "Pagador: " + email);
            ds.BeginTransaction();
            try
            {
                teller.Create(ds);
                mvtGame = new MvtGame
                {
                    Balance = CasinoOnline.Balance.Load((short)enGame.Casino_Online_Web, idClient, ds).Amount, Amount = net, IdClient = idClient,
                    IdCasino = Configure.IdCasino, CasinoID = casinoID ?? string.Empty, IdOperation = operation.IdOperation,
                    ProviderGameplayId = string.Empty, ProviderTransaccionId = providerTransaccionId ?? string.Empty,
                    oMvtGameAccount = new MvtGameAccount { Provider = "Mercado Pago", Status = MvtGameAccount.enStatus.Pending, NoMvtTeller = teller.NoMvtTeller }
                };
                mvtGame.Create(ds);
                ds.EndTransaction();
            }
            catch
            {
                ds.AbortTransaccion();
                throw;
            }
            return teller.NoMvtTeller;
        }

        private static MvtGame LoadWhere(string condition, params SqlParameter[] parameters)
        {
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            MvtGame mvt = null;
            using (SqlDataReader dr = ds.GetReader("SELECT * FROM MvtGame WHERE " + condition + " ORDER BY NoMvtGame DESC", parameters))
            {
                if (dr.Read())
                {
                    mvt = new MvtGame
                    {
                        NoMvtGame = Convert.ToInt32(dr["NoMvtGame"]),
                        IdClient = Convert.ToInt64(dr["IdClient"]),
                        IdCasino = Convert.ToInt16(dr["IdCasino"]),
                        CasinoID = dr["CasinoID"].ToString(),
                        IdOperation = Convert.ToInt16(dr["IdOperation"]),
                        IdSession = Convert.ToInt32(dr["IdSession"]),
                        IdMachine = dr["IdMachine"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["IdMachine"]),
                        ProviderGameplayId = dr["ProviderGameplayId"].ToString(),
                        ProviderSessionId = dr["ProviderSessionId"].ToString(),
                        ProviderTransaccionId = dr["ProviderTransaccionId"].ToString(),
                        Amount = Convert.ToDecimal(dr["Amount"]),
                        Balance = Convert.ToDecimal(dr["Balance"]),
                        TSMvt = Convert.ToDateTime(dr["TSMvt"])
                    };
                }
            }
            if (mvt != null) mvt.oMvtGameAccount = MvtGameAccount.Load(mvt.NoMvtGame, ds);
            return mvt;
        }

        private SqlParameter[] Parameters()
        {
            return new[]
            {
                new SqlParameter("@NoMvtGame", NoMvtGame), new SqlParameter("@IdClient", IdClient), new SqlParameter("@IdCasino", IdCasino),
                new SqlParameter("@CasinoID", CasinoID), new SqlParameter("@IdOperation", IdOperation), new SqlParameter("@IdSession", IdSession),
                new SqlParameter("@IdMachine", (object)IdMachine), new SqlParameter("@ProviderGameplayId", ProviderGameplayId),
                new SqlParameter("@ProviderSessionId", ProviderSessionId ?? string.Empty), new SqlParameter("@ProviderTransaccionId", ProviderTransaccionId),
                new SqlParameter("@Amount", Amount), new SqlParameter("@Balance", Balance), new SqlParameter("@TSMvt", TSMvt)
            };
        }
    }
}
