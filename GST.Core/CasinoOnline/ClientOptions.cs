/*
 * Holds a client's permission flags and moves them to and from the ClientOptions table. Load reads
 * the row into an object whose defaults already match a new client, so a missing row leaves those
 * defaults. Create inserts the current flags, Update rewrites all of them along with the user who
 * made the change, and UpdateOnLine writes only Online. Create and UpdateOnLine use their own
 * connection, while Load and Update take a data server so they can run inside a caller's
 * transaction.
 */
using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// What a client may do. A client without a row has the defaults of a new client.
    /// </summary>
    public class ClientOptions
    {
        public long IdClient { get; set; }
        /// <summary>
        /// Active, TermsAccepted, CanDepositCC, CanDeposit and CanCollect start true, and the other
        /// flags start false.
        /// </summary>
        public bool Active { get; set; } = true;
        public bool Bloqued { get; set; }
        public bool Disabled { get; set; }
        public bool Closed { get; set; }
        public bool Online { get; set; }
        public bool TermsAccepted { get; set; } = true;
        public bool CanDepositCC { get; set; } = true;
        public bool CanDeposit { get; set; } = true;
        public bool CanCollect { get; set; } = true;
        public bool ThirdPartyDebitCard { get; set; }
        public bool ThirdPartyCreditCard { get; set; }

        public ClientOptions()
        {
        }

        public ClientOptions(long idClient)
        {
            Load(idClient, new MsSQLServer(DataAccess.DSN));
        }

        public void Load(long idClient, DataServer ds)
        {
            // Set before the read, so an object for a client with no row still carries the
            // client's id.
            IdClient = idClient;
            using (SqlDataReader dr = ds.GetReader("SELECT * FROM ClientOptions WHERE IdClient = @IdClient", new SqlParameter("@IdClient", idClient)))
            {
                // With no row the defaults stay as they are, for example Active true and Bloqued
                // false.
                if (!dr.Read()) return;
                // A NULL column makes Convert.ToBoolean throw InvalidCastException, which leaves
                // the object partly filled.
                Active = Convert.ToBoolean(dr["Active"]);
                Bloqued = Convert.ToBoolean(dr["Bloqued"]);
                Disabled = Convert.ToBoolean(dr["Disabled"]);
                Closed = Convert.ToBoolean(dr["Closed"]);
                Online = Convert.ToBoolean(dr["Online"]);
                TermsAccepted = Convert.ToBoolean(dr["TermsAccepted"]);
                CanDepositCC = Convert.ToBoolean(dr["CanDepositCC"]);
                CanDeposit = Convert.ToBoolean(dr["CanDeposit"]);
                CanCollect = Convert.ToBoolean(dr["CanCollect"]);
                ThirdPartyDebitCard = Convert.ToBoolean(dr["ThirdPartyDebitCard"]);
                ThirdPartyCreditCard = Convert.ToBoolean(dr["ThirdPartyCreditCard"]);
            }
        }

        public void Create()
        {
            // For a new row UserUpdate is left NULL and DateUpdate is the server's time.
            new MsSQLServer(DataAccess.DSN).Execute(@"INSERT INTO ClientOptions (IdClient, Active, Bloqued, Disabled, Closed, Online, TermsAccepted,
 CanDepositCC, CanDeposit, CanCollect, ThirdPartyDebitCard, ThirdPartyCreditCard, UserUpdate, DateUpdate)
VALUES (@IdClient, @Active, @Bloqued, @Disabled, @Closed, @Online, @TermsAccepted, @CanDepositCC, @CanDeposit, @CanCollect,
 @ThirdPartyDebitCard, @ThirdPartyCreditCard, NULL, CURRENT_TIMESTAMP)", Parameters());
        }

        public void Update(string user, DataServer ds)
        {
            SqlParameter[] parameters = Parameters();
            // Replaces the last element of the array, so @UserUpdate must stay last in Parameters.
            parameters[parameters.Length - 1] = new SqlParameter("@UserUpdate", user);
            // If the client has no row, nothing changes and no error is raised, because the
            // affected row count is not checked.
            ds.Execute(@"UPDATE ClientOptions SET Active = @Active, Bloqued = @Bloqued, Disabled = @Disabled, Closed = @Closed, Online = @Online,
 TermsAccepted = @TermsAccepted, CanDepositCC = @CanDepositCC, CanDeposit = @CanDeposit, CanCollect = @CanCollect,
 ThirdPartyDebitCard = @ThirdPartyDebitCard, ThirdPartyCreditCard = @ThirdPartyCreditCard, UserUpdate = @UserUpdate, DateUpdate = CURRENT_TIMESTAMP
WHERE IdClient = @IdClient", parameters);
        }

        /// <summary>
        /// Saves only whether the client is on line.
        /// </summary>
        public void UpdateOnLine()
        {
            new MsSQLServer(DataAccess.DSN).Execute("UPDATE ClientOptions SET Online = @Online WHERE IdClient = @IdClient",
                new SqlParameter("@Online", Online), new SqlParameter("@IdClient", IdClient));
        }

        private SqlParameter[] Parameters()
        {
            return new[]
            {
                new SqlParameter("@IdClient", IdClient), new SqlParameter("@Active", Active), new SqlParameter("@Bloqued", Bloqued),
                new SqlParameter("@Disabled", Disabled), new SqlParameter("@Closed", Closed), new SqlParameter("@Online", Online),
                new SqlParameter("@TermsAccepted", TermsAccepted), new SqlParameter("@CanDepositCC", CanDepositCC),
                new SqlParameter("@CanDeposit", CanDeposit), new SqlParameter("@CanCollect", CanCollect),
                new SqlParameter("@ThirdPartyDebitCard", ThirdPartyDebitCard), new SqlParameter("@ThirdPartyCreditCard", ThirdPartyCreditCard),
                new SqlParameter("@UserUpdate", DBNull.Value)
            };
        }
    }
}
