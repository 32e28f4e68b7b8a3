using System;
using System.Data.SqlClient;
using System.Linq;
using GST.Core.AccessControl;

namespace GST.Library.Utility.Encryption
{
    /// <summary>
    /// Checks on the data the front end transfers, and the last value taken from it on this thread.
    /// </summary>
    public static class Security
    {
        [ThreadStatic]
        private static string transfDataValue;

        /// <summary>
        /// The value the last TryGetSValue on this thread took; null when there was none or it was
        /// not acceptable.
        /// </summary>
        public static string TransfDataValue
        {
            get { return transfDataValue; }
            internal set { transfDataValue = value; }
        }

        /// <summary>
        /// Whether value, transferred as a client's id, is a whole number naming a client in da.
        /// </summary>
        public static bool TransfDataIsValid(DataServer da, string value)
        {
            long id;
            if (string.IsNullOrEmpty(value) || !value.All(char.IsDigit) || !long.TryParse(value, out id)) return false;
            return Convert.ToInt32(da.GetScalar("SELECT COUNT(*) FROM Clients WHERE IdClient = @IdClient", new SqlParameter("@IdClient", id))) > 0;
        }

        /// <summary>
        /// Whether a transferred value is plain: at most maxLength letters, digits and . _ - @ characters.
        /// </summary>
        internal static bool IsPlain(string value, int maxLength)
        {
            return value.Length <= maxLength && value.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-' || c == '@');
        }
    }
}
