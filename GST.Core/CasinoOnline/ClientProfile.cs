/*
 * Links profiles to clients. LoadAllDefault reads the ids of the profiles flagged as default, and
 * Create inserts one client-profile row through the caller's data server. The loaded profiles
 * carry IdClient 0, so a caller must set IdClient on each one before calling Create.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// A profile given to a client; the default profiles are given to every new client.
    /// </summary>
    public class ClientProfile
    {
        public int IdProfile { get; set; }
        public long IdClient { get; set; }

        public static List<ClientProfile> LoadAllDefault()
        {
            List<ClientProfile> profiles = new List<ClientProfile>();
            // Uses its own connection, which is closed when the reader is disposed. With no
            // default profiles the returned list is empty.
            using (SqlDataReader dr = new MsSQLServer(DataAccess.DSN).GetReader("SELECT IdProfile FROM Profiles WHERE IsDefault = 1 ORDER BY IdProfile"))
            {
                while (dr.Read()) profiles.Add(new ClientProfile { IdProfile = Convert.ToInt32(dr["IdProfile"]) });
            }
            return profiles;
        }

        public void Create(DataServer ds)
        {
            ds.Execute("INSERT INTO ClientProfiles (IdClient, IdProfile) VALUES (@IdClient, @IdProfile)",
                new SqlParameter("@IdClient", IdClient), new SqlParameter("@IdProfile", IdProfile));
        }
    }
}
