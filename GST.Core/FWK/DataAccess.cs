using System.Configuration;

namespace GST.Core.FWK.DataAccess
{
    public static class DataAccess
    {
        /// <summary>
        /// The connection string named "DSN" in the application's configuration file.
        /// </summary>
        public static string DSN
        {
            get { return ConfigurationManager.ConnectionStrings["DSN"].ConnectionString; }
        }
    }
}
