/*
 * Loads an application's stored settings as name and text pairs, the form Configure.Refresh takes.
 * Rows are matched on the enum's integer value, so IdAplication members must keep the numbers
 * stored in the table.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Library
{
    public enum IdAplication
    {
        CasinoOnline = 14
    }

    /// <summary>
    /// One setting of an application, stored as text.
    /// </summary>
    public class AplicationParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public static List<AplicationParameter> LoadAll(IdAplication idAplication)
        {
            List<AplicationParameter> parameters = new List<AplicationParameter>();
            DataServer ds = new MsSQLServer(DataAccess.DSN);
            using (SqlDataReader dr = ds.GetReader("SELECT Name, Value FROM AplicationParameter WHERE IdAplication = @IdAplication",
                new SqlParameter("@IdAplication", (int)idAplication)))
            {
                while (dr.Read())
                {
                    // A NULL Value becomes an empty string. Rows come back in no set order, so
                    // when two rows share a name, whichever Refresh applies last wins.
                    parameters.Add(new AplicationParameter { Name = dr["Name"].ToString(), Value = dr["Value"].ToString() });
                }
            }
            return parameters;
        }
    }
}
