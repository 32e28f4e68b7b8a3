using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Teller
{
    /// <summary>
    /// A value the teller handles (row of TellerValue): cash or electronic money of a currency, the
    /// clients' accounts, a tax withheld. Sign is the way it goes in the operation it was loaded
    /// for (1 in, -1 out); 1 otherwise.
    /// </summary>
    public class Value
    {
        internal const string Columns = "v.IdValue, v.IdCurrency, v.IdTypeValue, v.Name, v.Denomination, c.Name AS CurrencyName, t.Name AS TypeValueName ";
        internal const string From = "FROM TellerValue v INNER JOIN Currency c ON c.IdCurrency = v.IdCurrency INNER JOIN TypeValue t ON t.IdTypeValue = v.IdTypeValue ";
        private const string Select = "SELECT " + Columns + From;

        public int IdValue { get; set; }
        public string Name { get; set; }
        public decimal Denomination { get; set; } = 1;
        public int Sign { get; set; } = 1;
        public CurrencyType CurrencyType { get; set; } = new CurrencyType();
        public TypeValue TypeValue { get; set; } = new TypeValue();

        /// <summary>
        /// Becomes the first value (lowest IdValue: its cash) of the primary currency.
        /// </summary>
        public void LoadPrimaryCurrency()
        {
            using (SqlDataReader dr = new MsSQLServer(DataAccess.DSN).GetReader(Select + "WHERE c.IsPrimary = 1 ORDER BY v.IdValue"))
            {
                if (!dr.Read()) throw new InvalidOperationException("No hay moneda principal");
                Fill(dr);
            }
        }

        /// <summary>
        /// The value idValue, or null when there is none.
        /// </summary>
        internal static Value Load(int idValue, DataServer ds)
        {
            using (SqlDataReader dr = ds.GetReader(Select + "WHERE v.IdValue = @IdValue", new SqlParameter("@IdValue", idValue)))
            {
                return dr.Read() ? Read(dr) : null;
            }
        }

        /// <summary>
        /// The value of the current row of a reader of Columns.
        /// </summary>
        internal static Value Read(SqlDataReader dr)
        {
            Value value = new Value();
            value.Fill(dr);
            return value;
        }

        private void Fill(SqlDataReader dr)
        {
            IdValue = Convert.ToInt32(dr["IdValue"]);
            Name = dr["Name"].ToString();
            Denomination = Convert.ToDecimal(dr["Denomination"]);
            CurrencyType = new CurrencyType { IdCurrency = Convert.ToInt16(dr["IdCurrency"]), Name = dr["CurrencyName"].ToString() };
            TypeValue = new TypeValue { IdTypeValue = Convert.ToInt16(dr["IdTypeValue"]), Name = dr["TypeValueName"].ToString() };
        }
    }
}
