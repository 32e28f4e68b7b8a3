using System.Data.SqlClient;
using GST.Core.FWK.DataAccess;
using GST.Core.AccessControl;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// Keeps what the payment gateways were sent and answered, one row a message.
    /// </summary>
    public static class Logger
    {
        public static void AddMP(string text)
        {
            Add("MP", text);
        }

        public static void AddLogPrisma(string text)
        {
            Add("Prisma", text);
        }

        private static void Add(string source, string text)
        {
            new MsSQLServer(DataAccess.DSN).Execute("INSERT INTO GatewayLog (Source, Message, DateLog) VALUES (@Source, @Message, CURRENT_TIMESTAMP)",
                new SqlParameter("@Source", source), new SqlParameter("@Message", text));
        }
    }
}
