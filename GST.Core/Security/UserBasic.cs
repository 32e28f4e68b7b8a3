using System.Data.SqlClient;
using GST.Core.AccessControl;

namespace GST.Core.Security
{
    /// <summary>
    /// A back-office user, such as the one that creates clients from the web.
    /// </summary>
    public class UserBasic
    {
        public int IdUser { get; set; }
        public string UserName { get; set; }

        public static UserBasic LoadUser(string userName, DataServer ds)
        {
            object id = ds.GetScalar("SELECT IdUser FROM Users WHERE UserName = @UserName", new SqlParameter("@UserName", userName));
            if (id == null) throw new System.ArgumentException("No existe el usuario " + userName);
            return new UserBasic { IdUser = System.Convert.ToInt32(id), UserName = userName };
        }
    }
}
