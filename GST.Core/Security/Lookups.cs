/*
 * Reads the small client reference tables by a short id: level, document type, country, state,
 * town, civil status and occupation. Each type's Load passes its table, id column and wanted
 * columns to Lookup.Load. That method runs one query and returns the column values as strings, in
 * the order they were asked for. A missing id surfaces as an ArgumentException rather than as a
 * null object.
 */
using System.Data.SqlClient;
using System.Linq;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.Security
{
    /// <summary>
    /// The rows of the small client tables, each read by its id.
    /// </summary>
    internal static class Lookup
    {
        /// <summary>
        /// The given columns of the row of table whose idColumn is id; throws when there is none.
        /// </summary>
        internal static string[] Load(string table, string idColumn, short id, DataServer ds, params string[] columns)
        {
            // A caller that already has a DataServer passes it, so the read runs on that
            // connection. A null ds falls back to a new one on the shared DSN.
            ds = ds ?? new MsSQLServer(DataAccess.DSN);
            // The table and column names are joined into the SQL text, and only the id travels as
            // a parameter.
            using (SqlDataReader dr = ds.GetReader("SELECT * FROM " + table + " WHERE " + idColumn + " = @Id", new SqlParameter("@Id", id)))
            {
                // Only the first matching row is read. No row at all throws, carrying the table
                // name and the id.
                if (!dr.Read()) throw new System.ArgumentException("No existe " + table + " " + id);
                // Values follow the order of columns, so DocumentType finds Name at row[0] and
                // ShortName at row[1]. A DBNull value becomes an empty string through ToString,
                // and an unknown column name throws from the reader indexer.
                return columns.Select(c => dr[c].ToString()).ToArray();
            }
        }
    }

    public class Level
    {
        public short IdLevel { get; set; }
        public string Name { get; set; }

        public static Level Load(short id, DataServer ds)
        {
            // Only Name is requested, so index 0 is the whole result. The same single-column
            // pattern repeats for Country, State, Town, CivilStatus and Ocupation.
            return new Level { IdLevel = id, Name = Lookup.Load("Client_Level", "IdLevel", id, ds, "Name")[0] };
        }
    }

    public class DocumentType
    {
        public short IdDocumentType { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }

        public static DocumentType Load(short id, DataServer ds)
        {
            string[] row = Lookup.Load("Client_DocumentType", "IdDocumentType", id, ds, "Name", "ShortName");
            return new DocumentType { IdDocumentType = id, Name = row[0], ShortName = row[1] };
        }
    }

    public class Country
    {
        public short IdCountry { get; set; }
        public string Name { get; set; }

        public static Country Load(short id, DataServer ds)
        {
            return new Country { IdCountry = id, Name = Lookup.Load("Client_Country", "IdCountry", id, ds, "Name")[0] };
        }
    }

    public class State
    {
        public short IdState { get; set; }
        public string Name { get; set; }

        public static State Load(short id, DataServer ds)
        {
            return new State { IdState = id, Name = Lookup.Load("Client_State", "IdState", id, ds, "Name")[0] };
        }
    }

    public class Town
    {
        public short IdTown { get; set; }
        public string Name { get; set; }

        public static Town Load(short id, DataServer ds)
        {
            return new Town { IdTown = id, Name = Lookup.Load("Client_Town", "IdTown", id, ds, "Name")[0] };
        }
    }

    public class CivilStatus
    {
        public short IdCivilStatus { get; set; }
        public string Name { get; set; }

        public static CivilStatus Load(short id, DataServer ds)
        {
            return new CivilStatus { IdCivilStatus = id, Name = Lookup.Load("Client_CivilStatus", "IdCivilStatus", id, ds, "Name")[0] };
        }
    }

    public class Ocupation
    {
        public short IdOcupation { get; set; }
        public string Name { get; set; }

        public static Ocupation Load(short id, DataServer ds)
        {
            return new Ocupation { IdOcupation = id, Name = Lookup.Load("Client_Ocupation", "IdOcupation", id, ds, "Name")[0] };
        }
    }
}
