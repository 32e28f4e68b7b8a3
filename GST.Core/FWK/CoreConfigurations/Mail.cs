/*
 * Reads the mail server settings from the MailSetup table into one object, on its own connection,
 * which is closed when the reader is disposed.
 */
using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;

namespace GST.Core.FWK.CoreConfigurations
{
    /// <summary>
    /// The SMTP server the application sends its mails through.
    /// </summary>
    public class Mail
    {
        public string MailDirection { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public bool UseCredentials { get; set; }
        public string UserCredentials { get; set; }
        public string Password { get; set; }

        public static Mail Load()
        {
            DataServer ds = new MsSQLServer(DataAccess.DataAccess.DSN);
            using (SqlDataReader dr = ds.GetReader("SELECT MailDirection, Host, Port, UseCredentials, UserCredentials, Password FROM MailSetup"))
            {
                // Throws when there is no row; when there are several, only the first one returned
                // is used.
                if (!dr.Read()) throw new InvalidOperationException("No hay configuración de correo");
                // NULL text columns become empty strings, while a NULL Port or UseCredentials
                // throws.
                return new Mail
                {
                    MailDirection = dr["MailDirection"].ToString(),
                    Host = dr["Host"].ToString(),
                    Port = Convert.ToInt32(dr["Port"]),
                    UseCredentials = Convert.ToBoolean(dr["UseCredentials"]),
                    UserCredentials = dr["UserCredentials"].ToString(),
                    Password = dr["Password"].ToString()
                };
            }
        }
    }
}
