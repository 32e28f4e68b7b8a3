using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;

namespace GST.Core.Teller
{
    /// <summary>
    /// A movement of the teller (row of MvtTeller) and its lines. Amount is signed (Sign); a movement
    /// paid later (a checkout or QR payment) is made Opened and becomes Active or Cancel on its payment.
    /// </summary>
    public class MvtTeller
    {
        public int NoMvtTeller { get; set; }
        public int IdTeller { get; set; }
        public int NoTurn { get; set; }
        public short IdOperation { get; set; }
        public int IdPointSale { get; set; }
        public int IdMeans { get; set; }
        public string UserName { get; set; }
        public DateTime DateApplication { get; set; }
        public decimal Amount { get; set; }
        public enSign Sign { get; set; }
        public enStatus Status { get; set; }
        public string Obs { get; set; }
        public DateTime TSMvt { get; set; }
        public List<MvtTellerItem> LMvtTellerItem { get; set; } = new List<MvtTellerItem>();

        /// <summary>
        /// The movement (without its lines), or null when there is none.
        /// </summary>
        public static MvtTeller Load(DataServer ds, int noMvtTeller)
        {
            using (SqlDataReader dr = ds.GetReader("SELECT * FROM MvtTeller WHERE NoMvtTeller = @NoMvtTeller", new SqlParameter("@NoMvtTeller", noMvtTeller)))
            {
                if (!dr.Read()) return null;
                return new MvtTeller
                {
                    NoMvtTeller = noMvtTeller,
                    IdTeller = Convert.ToInt32(dr["IdTeller"]),
                    NoTurn = Convert.ToInt32(dr["NoTurn"]),
                    IdOperation = Convert.ToInt16(dr["IdOperation"]),
                    IdPointSale = Convert.ToInt32(dr["IdPointSale"]),
                    IdMeans = Convert.ToInt32(dr["IdMeans"]),
                    UserName = dr["UserName"].ToString(),
                    DateApplication = Convert.ToDateTime(dr["DateApplication"]),
                    Amount = Convert.ToDecimal(dr["Amount"]),
                    Sign = (enSign)Convert.ToInt32(dr["Sign"]),
                    Status = (enStatus)Convert.ToInt32(dr["Status"]),
                    Obs = dr["Obs"].ToString(),
                    TSMvt = Convert.ToDateTime(dr["TSMvt"])
                };
            }
        }

        /// <summary>
        /// Inserts the movement stamped now and its lines, and sets NoMvtTeller (on the lines too).
        /// </summary>
        public void Create(DataServer ds)
        {
            TSMvt = DateTime.Now;
            NoMvtTeller = Convert.ToInt32(ds.GetScalar(@"INSERT INTO MvtTeller (IdTeller, NoTurn, IdOperation, IdPointSale, IdMeans, UserName,
 DateApplication, Amount, Sign, Status, Obs, TSMvt)
VALUES (@IdTeller, @NoTurn, @IdOperation, @IdPointSale, @IdMeans, @UserName, @DateApplication, @Amount, @Sign, @Status, @Obs, @TSMvt);
SELECT @@IDENTITY",
                new SqlParameter("@IdTeller", IdTeller), new SqlParameter("@NoTurn", NoTurn), new SqlParameter("@IdOperation", IdOperation),
                new SqlParameter("@IdPointSale", IdPointSale), new SqlParameter("@IdMeans", IdMeans), new SqlParameter("@UserName", UserName),
                new SqlParameter("@DateApplication", DateApplication.Date), new SqlParameter("@Amount", Amount), new SqlParameter("@Sign", (int)Sign),
                new SqlParameter("@Status", (int)Status), new SqlParameter("@Obs", Obs), new SqlParameter("@TSMvt", TSMvt)));
            foreach (MvtTellerItem item in LMvtTellerItem)
            {
                item.NoMvtTeller = NoMvtTeller;
                ds.Execute(@"INSERT INTO MvtTellerItem (NoMvtTeller, IdCurrency, IdValue, IdTypeValue, Amount, Sign, Quantity, ValidateInventory)
VALUES (@NoMvtTeller, @IdCurrency, @IdValue, @IdTypeValue, @Amount, @Sign, @Quantity, @ValidateInventory)",
                    new SqlParameter("@NoMvtTeller", NoMvtTeller), new SqlParameter("@IdCurrency", item.IdCurrency), new SqlParameter("@IdValue", item.IdValue),
                    new SqlParameter("@IdTypeValue", item.IdTypeValue), new SqlParameter("@Amount", item.Amount), new SqlParameter("@Sign", (int)item.Sign),
                    new SqlParameter("@Quantity", item.Quantity), new SqlParameter("@ValidateInventory", item.ValidateInventory));
            }
        }

        /// <summary>
        /// Saves the state the payment of a checkout or QR left the movement in.
        /// </summary>
        public void UpdateQR(DataServer ds)
        {
            ds.Execute("UPDATE MvtTeller SET Status = @Status, DateUpdate = CURRENT_TIMESTAMP WHERE NoMvtTeller = @NoMvtTeller",
                new SqlParameter("@Status", (int)Status), new SqlParameter("@NoMvtTeller", NoMvtTeller));
        }

        /// <summary>
        /// The movement (not saved) of a deposit of amount of the operation, made by userName at
        /// idPointSale and paid with its means of payment 1: that means' value comes in; the tax
        /// withheld, when there is one, goes out in the tax's value; net goes to the client's
        /// account (the operation's second value), the way that value goes.
        /// </summary>
        internal static MvtTeller ForDeposit(TypeOperation operation, decimal amount, Tax tax, decimal taxAmount, decimal net,
            string userName, int idPointSale, string obs)
        {
            MvtTeller mvt = new MvtTeller
            {
                IdTeller = 1, NoTurn = 1, IdMeans = 1, IdOperation = operation.IdOperation, UserName = userName, IdPointSale = idPointSale,
                DateApplication = GST.Core.Security.Teller_CasinoConfigSiac.DateApplication(), Amount = amount * operation.Sign,
                Sign = (enSign)operation.Sign, Status = enStatus.Opened, Obs = obs
            };
            MeansPayment means = operation.LMeansPayment.Find(m => m.IdMeans == 1);
            mvt.Add(means?.Value ?? operation.LValues[0], amount, enSign.Positive);
            if (tax != null) mvt.Add(tax.Value, taxAmount * operation.LValues[0].Sign * -1, enSign.Negative);
            Value account = operation.LValues[1];
            mvt.Add(account, net * account.Sign, (enSign)account.Sign);
            return mvt;
        }

        private void Add(Value value, decimal amount, enSign sign)
        {
            LMvtTellerItem.Add(new MvtTellerItem
            {
                IdCurrency = value.CurrencyType.IdCurrency, IdValue = value.IdValue, IdTypeValue = value.TypeValue.IdTypeValue,
                Amount = amount, Sign = sign, Quantity = Convert.ToInt32(amount / value.Denomination), ValidateInventory = false
            });
        }
    }
}
