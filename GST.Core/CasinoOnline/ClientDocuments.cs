/*
 * Writes one client document row by passing each property as a parameter to the given data server,
 * so the insert joins that server's transaction when one is open. Status is stored as the enum
 * member's name, and DateCreate is the database server's time.
 */
using System.Data;
using System.Data.SqlClient;
using GST.Core.AccessControl;

namespace GST.Core.CasinoOnline
{
    public enum EnStatusClientOLDocument
    {
        INICIAL
    }

    /// <summary>
    /// An image of a document a client handed in, kept for review.
    /// </summary>
    public class ClientDocuments
    {
        public long IdClient { get; set; }
        public string ContentType { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public EnStatusClientOLDocument Status { get; set; }
        public string UserName { get; set; }
        public byte[] Photo { get; set; }

        public void Insert(DataServer ds)
        {
            // Photo is sent as VarBinary with size -1, which means varbinary(max), so an image of
            // any length fits. A null Photo or null text is stored as NULL, because the data
            // server turns null values into DBNull.
            ds.Execute(@"INSERT INTO ClientDocuments (IdClient, ContentType, Description, FileName, Status, UserName, Photo, DateCreate)
VALUES (@IdClient, @ContentType, @Description, @FileName, @Status, @UserName, @Photo, CURRENT_TIMESTAMP)",
                new SqlParameter("@IdClient", IdClient), new SqlParameter("@ContentType", ContentType), new SqlParameter("@Description", Description),
                new SqlParameter("@FileName", FileName), new SqlParameter("@Status", Status.ToString()), new SqlParameter("@UserName", UserName),
                new SqlParameter("@Photo", SqlDbType.VarBinary, -1) { Value = Photo });
        }
    }
}
