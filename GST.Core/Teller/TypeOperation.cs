using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Teller
{
    /// <summary>
    /// A kind of operation of the teller and of the client accounts (row of TypeOperation).
    /// </summary>
    public class TypeOperation
    {
        /// <summary>
        /// Operation ids. Names that fill the same role share one id.
        /// </summary>
        public enum enOperation
        {
            /// <summary>A deposit through MercadoPago.</summary>
            DepositOL = 1010,
            Accounting_DepositMP = 1010,
            /// <summary>The purchase online through MercadoPago whose taxes the front end shows beforehand.</summary>
            MPCompraOnline = 1011,
            /// <summary>A prize of a fixed-odds game paid to the client.</summary>
            vtaJuegoFijoPayment = 1040
        }

        public short IdOperation { get; set; }
        public string Name { get; set; }
        /// <summary>The way the operation goes on the client's balance: 1 or -1.</summary>
        public int Sign { get; set; } = 1;
        /// <summary>The values the operation moves, in order, each with the way it goes (Value.Sign).</summary>
        public List<Value> LValues { get; set; } = new List<Value>();
        /// <summary>The means of payment the operation takes.</summary>
        public List<MeansPayment> LMeansPayment { get; set; } = new List<MeansPayment>();

        /// <summary>
        /// Operation idOperation; with load, read on its own connection with its values and means of
        /// payment (throws when there is no such operation).
        /// </summary>
        public TypeOperation(short idOperation, bool load)
        {
            IdOperation = idOperation;
            if (!load) return;
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            SqlParameter Id() => new SqlParameter("@IdOperation", idOperation);
            using (SqlDataReader dr = ds.GetReader("SELECT Name, Sign FROM TypeOperation WHERE IdOperation = @IdOperation", Id()))
            {
                if (!dr.Read()) throw new ArgumentException("No existe la operación " + idOperation);
                Name = dr["Name"].ToString();
                Sign = Convert.ToInt32(dr["Sign"]);
            }
            using (SqlDataReader dr = ds.GetReader("SELECT " + Value.Columns + ", ov.Sign " + Value.From + "INNER JOIN TypeOperationValue ov ON ov.IdValue = v.IdValue WHERE ov.IdOperation = @IdOperation ORDER BY ov.Position", Id()))
            {
                while (dr.Read())
                {
                    Value value = Value.Read(dr);
                    value.Sign = Convert.ToInt32(dr["Sign"]);
                    LValues.Add(value);
                }
            }
            List<KeyValuePair<MeansPayment, int?>> means = new List<KeyValuePair<MeansPayment, int?>>();
            using (SqlDataReader dr = ds.GetReader("SELECT IdMeans, Name, IdValue FROM TypeOperationMeans WHERE IdOperation = @IdOperation ORDER BY IdMeans", Id()))
            {
                while (dr.Read())
                {
                    means.Add(new KeyValuePair<MeansPayment, int?>(new MeansPayment { IdMeans = Convert.ToInt32(dr["IdMeans"]), Name = dr["Name"].ToString() },
                        dr["IdValue"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["IdValue"])));
                }
            }
            foreach (KeyValuePair<MeansPayment, int?> m in means)
            {
                if (m.Value != null) m.Key.Value = Value.Load(m.Value.Value, ds);
                LMeansPayment.Add(m.Key);
            }
        }
    }
}
