using System.Data.SqlClient;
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
        /// Reads the row of table whose idColumn is id, calling fill with it; throws when none.
        /// </summary>
        internal static void Load(string table, string idColumn, short id, DataServer ds, System.Action<SqlDataReader> fill)
        {
            ds = ds ?? new MsSQLServer(DataAccess.DSN);
            using (SqlDataReader dr = ds.GetReader("SELECT * FROM " + table + " WHERE " + idColumn + " = @Id", new SqlParameter("@Id", id)))
            {
                if (!dr.Read()) throw new System.ArgumentException("No existe " + table + " " + id);
                fill(dr);
            }
        }
    }

    public class Level
    {
        public short IdLevel { get; set; }
        public string Name { get; set; }

        public static Level Load(short id, DataServer ds)
        {
            Level level = new Level();
            Lookup.Load("Client_Level", "IdLevel", id, ds, dr => { level.IdLevel = id; level.Name = dr["Name"].ToString(); });
            return level;
        }
    }

    public class DocumentType
    {
        public short IdDocumentType { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }

        public static DocumentType Load(short id, DataServer ds)
        {
            DocumentType type = new DocumentType();
            Lookup.Load("Client_DocumentType", "IdDocumentType", id, ds, dr =>
            {
                type.IdDocumentType = id;
                type.Name = dr["Name"].ToString();
                type.ShortName = dr["ShortName"].ToString();
            });
            return type;
        }
    }

    public class Country
    {
        public short IdCountry { get; set; }
        public string Name { get; set; }

        public static Country Load(short id, DataServer ds)
        {
            Country country = new Country();
            Lookup.Load("Client_Country", "IdCountry", id, ds, dr => { country.IdCountry = id; country.Name = dr["Name"].ToString(); });
            return country;
        }
    }

    public class State
    {
        public short IdState { get; set; }
        public string Name { get; set; }

        public static State Load(short id, DataServer ds)
        {
            State state = new State();
            Lookup.Load("Client_State", "IdState", id, ds, dr => { state.IdState = id; state.Name = dr["Name"].ToString(); });
            return state;
        }
    }

    public class Town
    {
        public short IdTown { get; set; }
        public string Name { get; set; }

        public static Town Load(short id, DataServer ds)
        {
            Town town = new Town();
            Lookup.Load("Client_Town", "IdTown", id, ds, dr => { town.IdTown = id; town.Name = dr["Name"].ToString(); });
            return town;
        }
    }

    public class CivilStatus
    {
        public short IdCivilStatus { get; set; }
        public string Name { get; set; }

        public static CivilStatus Load(short id, DataServer ds)
        {
            CivilStatus status = new CivilStatus();
            Lookup.Load("Client_CivilStatus", "IdCivilStatus", id, ds, dr => { status.IdCivilStatus = id; status.Name = dr["Name"].ToString(); });
            return status;
        }
    }

    public class Ocupation
    {
        public short IdOcupation { get; set; }
        public string Name { get; set; }

        public static Ocupation Load(short id, DataServer ds)
        {
            Ocupation ocupation = new Ocupation();
            Lookup.Load("Client_Ocupation", "IdOcupation", id, ds, dr => { ocupation.IdOcupation = id; ocupation.Name = dr["Name"].ToString(); });
            return ocupation;
        }
    }
}
