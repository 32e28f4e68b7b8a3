using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Teller
{
    /// <summary>
    /// A tax withheld on an operation (row of Tax); Percentage is in percent (21 = 21 %).
    /// </summary>
    public class Tax
    {
        public short IdTax { get; set; }
        public short IdOperation { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public decimal Percentage { get; set; }

        private Value taxValue;

        /// <summary>
        /// The value the tax withheld is accounted in, read on its own connection on first use.
        /// </summary>
        public Value Value
        {
            get
            {
                if (taxValue == null)
                {
                    DataServer ds = new MsSQLServer(DataAccess.DSN);
                    taxValue = Value.Load(Convert.ToInt32(ds.GetScalar("SELECT IdValue FROM Tax WHERE IdTax = @IdTax", new SqlParameter("@IdTax", IdTax))), ds);
                }
                return taxValue;
            }
        }

        /// <summary>
        /// The taxes of the operation, on its own connection; empty when it has none.
        /// </summary>
        public static List<Tax> LoadTaxesByOperation(short idOperation)
        {
            List<Tax> taxes = new List<Tax>();
            using (SqlDataReader dr = new MsSQLServer(DataAccess.DSN).GetReader(
                "SELECT IdTax, IdOperation, Name, ShortName, Percentage FROM Tax WHERE IdOperation = @IdOperation ORDER BY IdTax",
                new SqlParameter("@IdOperation", idOperation)))
            {
                while (dr.Read())
                {
                    taxes.Add(new Tax
                    {
                        IdTax = Convert.ToInt16(dr["IdTax"]),
                        IdOperation = Convert.ToInt16(dr["IdOperation"]),
                        Name = dr["Name"].ToString(),
                        ShortName = dr["ShortName"].ToString(),
                        Percentage = Convert.ToDecimal(dr["Percentage"])
                    });
                }
            }
            return taxes;
        }

        /// <summary>
        /// A purchase of amount with rate (0.21 = 21 %) withheld: the tax is computed on the whole
        /// amount (taxBase), rounded to cents, and buy is what remains for the client.
        /// </summary>
        public static void CalcTaxBuy(decimal amount, decimal rate, ref decimal taxBase, ref decimal buy, ref decimal tax)
        {
            taxBase = amount;
            tax = Withheld(amount, rate);
            buy = amount - tax;
        }

        /// <summary>
        /// A payment (prize) of amount with rate withheld: tax is the part withheld, rounded to
        /// cents, and pay what the client receives.
        /// </summary>
        public static void CalcTaxPay(decimal amount, decimal rate, ref decimal tax, ref decimal pay)
        {
            tax = Withheld(amount, rate);
            pay = amount - tax;
        }

        private static decimal Withheld(decimal amount, decimal rate)
        {
            return Math.Round(amount * rate, 2, MidpointRounding.AwayFromZero);
        }
    }
}
