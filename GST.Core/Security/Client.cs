/*
 * Maps a casino client to a row of dbo.Clients. Load reads one row joined to the lookup tables for
 * the names of the document type, town, state and country, and Update writes the fields back
 * through the caller's data server. The password is kept only as a salted hash: PasswordEnc sets
 * it and PassOk checks it. Images are converted to JPEG when assigned and are written only if
 * assigned, since Load never reads them. Sex and Status are stored as single characters.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;
using GST.Core.Security.Exceptions;

namespace GST.Core.Security
{
    public class ClientContact
    {
        public string Email { get; set; }
        public string CelPhone { get; set; }
        public string Phone { get; set; }
        public bool WelcomeCelPhone { get; set; }
        public bool WelcomePhone { get; set; }
        public bool WelcomeEmail { get; set; }
        public bool WelcomeMail { get; set; }
    }

    public class ClientAddress
    {
        public string AddAddress { get; set; }
        public string AddPC { get; set; }
        public Town Town { get; set; }
        public State State { get; set; }
        public Country CountryAddress { get; set; }
    }

    /// <summary>
    /// A client of the casino, a row of dbo.Clients.
    /// </summary>
    public class Client
    {
        /// <summary>
        /// The LEFT JOINs keep clients whose lookup ids are missing or NULL, and the names for
        /// those then read as empty strings.
        /// </summary>
        private const string SelectClient = @"SELECT cl.*, dt.Name AS DocumentTypeName, dt.ShortName AS DocumentTypeShortName,
 tw.Name AS TownName, st.Name AS StateName, co.Name AS CountryName
FROM dbo.Clients cl
LEFT JOIN dbo.Client_DocumentType dt ON dt.IdDocumentType = cl.IdDocumentType
LEFT JOIN dbo.Client_Town tw ON tw.IdTown = cl.IdTown
LEFT JOIN dbo.Client_State st ON st.IdState = cl.IdState
LEFT JOIN dbo.Client_Country co ON co.IdCountry = cl.IdCountry
WHERE ";

        /// <summary>
        /// Holds either the text read from the Password column or the "salt:hash" string built by
        /// PasswordEnc, never the plain password.
        /// </summary>
        private string password;
        /// <summary>
        /// Each stays null until its setter runs, and Update treats null as keeping the stored
        /// image.
        /// </summary>
        private byte[] photo, documentFront, documentBack;

        public long IdClient { get; set; }
        public string Name { get; set; }
        public string LastName { get; set; }
        public string LastNameMother { get; set; }
        public DateTime? BirthDate { get; set; }
        public DateTime? CreateDate { get; set; }
        public EnClientSex Sex { get; set; }
        public EnStatusClient Status { get; set; }
        public DocumentType DocumentType { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime DocumentExpirationDate { get; set; }
        public string UserLogin { get; set; }
        public string CBU { get; set; }
        public string AliasCBU { get; set; }
        public string ActivationCode { get; set; }
        public short IdCasino { get; set; }
        /// <summary>
        /// Created together with the object, so Load and Parameters can fill and read them without
        /// null checks.
        /// </summary>
        public ClientContact ContactDate { get; set; } = new ClientContact();
        public ClientAddress Address { get; set; } = new ClientAddress();
        public Level Level { get; set; }
        public Country CountryBorn { get; set; }
        public CivilStatus CivilStatus { get; set; }
        public Ocupation Ocupation { get; set; }
        public UserBasic User { get; set; }

        /// <summary>The payment type of the deposit the client is making, as the front end gave it.</summary>
        public string PaymentTypeInCharge;

        /// <summary>The client's name on the LandeTix site: the user login.</summary>
        public string LandeTixID { get { return UserLogin; } }

        /// <summary>The client's sex, as bonus targets see it.</summary>
        public EnClientSex Gender { get { return Sex; } }

        /// <summary>
        /// Takes the plain password and keeps it salted and hashed, as "salt:SHA-256 hex".
        /// </summary>
        public string PasswordEnc
        {
            set
            {
                // Eight random bytes give a 16-character hex salt, so the stored value is 16 + 1 +
                // 64 = 81 characters long. A fresh salt on every set makes the same password store
                // differently each time.
                byte[] salt = new byte[8];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
                string saltHex = BitConverter.ToString(salt).Replace("-", "").ToLowerInvariant();
                // The hash covers the salt's hex text followed by the password, which is the same
                // string PassOk rebuilds.
                password = saltHex + ":" + Hash(saltHex + value);
            }
        }

        /// <summary>
        /// Re-encodes any given image format as JPEG. Assigning null throws NullReferenceException
        /// inside ToJpeg.
        /// </summary>
        public Image Photo { set { photo = ToJpeg(value); } }
        public Image DocumentFront { set { documentFront = ToJpeg(value); } }
        public Image DocumentBack { set { documentBack = ToJpeg(value); } }

        public bool PassOk(string plain)
        {
            int colon = (password ?? string.Empty).IndexOf(':');
            // Splits at the first colon: the part before it is the salt and the part after it is
            // the hash. The check returns false for a null or empty stored password, one without a
            // colon, one that starts with a colon, or a null plain password.
            return colon > 0 && plain != null && password.Substring(colon + 1) == Hash(password.Substring(0, colon) + plain);
        }

        public static Client LoadClientUserName(string userName, DataServer ds = null)
        {
            // Without a data server, Load opens a connection of its own.
            return Load("cl.UserLogin = @Key", userName, ds);
        }

        public static Client LoadClientEmail(string email)
        {
            return Load("cl.Email = @Key", email, null);
        }

        public static Client LoadClientByID(long idClient, DataServer ds)
        {
            return Load("cl.IdClient = @Key", idClient, ds);
        }

        /// <summary>
        /// Saves the client's data; the images only where new ones were given.
        /// </summary>
        public void Update(DataServer ds)
        {
            // COALESCE keeps the stored image when its parameter is NULL, which happens for any
            // image not assigned since the object was created or loaded. UserLogin, IdCasino and
            // the lookup ids are not written by this statement.
            ds.Execute(@"UPDATE dbo.Clients SET Name = @Name, LastName = @LastName, LastNameMother = @LastNameMother, BirthDate = @BirthDate,
 Sex = @Sex, Status = @Status, DocumentNumber = @DocumentNumber, DocumentExpirationDate = @DocumentExpirationDate, CBU = @CBU,
 AliasCBU = @AliasCBU, ActivationCode = @ActivationCode, Email = @Email, CellPhone = @CellPhone, Phone = @Phone, Password = @Password,
 AddAddress = @AddAddress, AddPC = @AddPC, Photo = COALESCE(@Photo, Photo), DocumentFront = COALESCE(@DocumentFront, DocumentFront),
 DocumentBack = COALESCE(@DocumentBack, DocumentBack)
WHERE IdClient = @IdClient", Parameters());
        }

        public void Update(DataServer ds, string userUpdate, string note)
        {
            Update(ds);
        }

        protected SqlParameter[] Parameters()
        {
            // Nullable and optional values are cast to object, so a missing one becomes null and
            // the data server sends it as DBNull. A default(DateTime) in DocumentExpirationDate
            // means no date and is written as NULL, matching how Load reads a NULL.
            return new[]
            {
                new SqlParameter("@IdClient", IdClient), new SqlParameter("@Name", Name), new SqlParameter("@LastName", LastName),
                new SqlParameter("@LastNameMother", LastNameMother), new SqlParameter("@BirthDate", (object)BirthDate),
                new SqlParameter("@Sex", ((char)Sex).ToString()), new SqlParameter("@Status", ((char)Status).ToString()),
                new SqlParameter("@IdDocumentType", (object)DocumentType?.IdDocumentType), new SqlParameter("@DocumentNumber", DocumentNumber),
                new SqlParameter("@DocumentExpirationDate", DocumentExpirationDate == default(DateTime) ? (object)null : DocumentExpirationDate),
                new SqlParameter("@UserLogin", UserLogin), new SqlParameter("@Password", password), new SqlParameter("@CBU", CBU),
                new SqlParameter("@AliasCBU", AliasCBU), new SqlParameter("@ActivationCode", ActivationCode), new SqlParameter("@IdCasino", IdCasino),
                new SqlParameter("@IdLevel", (object)Level?.IdLevel), new SqlParameter("@IdCountryBorn", (object)CountryBorn?.IdCountry),
                new SqlParameter("@IdCivilStatus", (object)CivilStatus?.IdCivilStatus), new SqlParameter("@IdOcupation", (object)Ocupation?.IdOcupation),
                new SqlParameter("@Email", ContactDate.Email), new SqlParameter("@CellPhone", ContactDate.CelPhone), new SqlParameter("@Phone", ContactDate.Phone),
                new SqlParameter("@WelcomeCelPhone", ContactDate.WelcomeCelPhone), new SqlParameter("@WelcomePhone", ContactDate.WelcomePhone),
                new SqlParameter("@WelcomeEmail", ContactDate.WelcomeEmail), new SqlParameter("@WelcomeMail", ContactDate.WelcomeMail),
                new SqlParameter("@AddAddress", Address.AddAddress), new SqlParameter("@AddPC", Address.AddPC),
                new SqlParameter("@IdTown", (object)Address.Town?.IdTown), new SqlParameter("@IdState", (object)Address.State?.IdState),
                new SqlParameter("@IdCountry", (object)Address.CountryAddress?.IdCountry), new SqlParameter("@UserCreate", User?.UserName),
                new SqlParameter("@Photo", System.Data.SqlDbType.VarBinary, -1) { Value = photo },
                new SqlParameter("@DocumentFront", System.Data.SqlDbType.VarBinary, -1) { Value = documentFront },
                new SqlParameter("@DocumentBack", System.Data.SqlDbType.VarBinary, -1) { Value = documentBack }
            };
        }

        private static Client Load(string where, object key, DataServer ds)
        {
            // Passing a caller's data server lets the read join that caller's transaction.
            // Otherwise a new connection is used and is closed when the reader is disposed.
            ds = ds ?? new MsSQLServer(DataAccess.DSN);
            // A null key becomes DBNull, which matches no row under "=", so the call throws
            // ClientNotExistException.
            using (SqlDataReader dr = ds.GetReader(SelectClient + where, new SqlParameter("@Key", key ?? DBNull.Value)))
            {
                // Throws when there is no row. When several rows match, such as clients sharing an
                // email, the first row returned is used.
                if (!dr.Read()) throw new ClientNotExistException(Convert.ToString(key));
                Client c = new Client();
                c.IdClient = Convert.ToInt64(dr["IdClient"]);
                c.Name = dr["Name"].ToString();
                c.LastName = dr["LastName"].ToString();
                c.LastNameMother = dr["LastNameMother"].ToString();
                // The "as DateTime?" cast gives null for a NULL column instead of throwing.
                c.BirthDate = dr["BirthDate"] as DateTime?;
                c.CreateDate = dr["CreateDate"] as DateTime?;
                // The code of the stored character is cast to the enum, the reverse of Parameters,
                // which writes (char)Sex.
                c.Sex = (EnClientSex)Convert.ToChar(dr["Sex"]);
                c.Status = (EnStatusClient)Convert.ToChar(dr["Status"]);
                c.DocumentType = new DocumentType { IdDocumentType = ToShort(dr["IdDocumentType"]), Name = dr["DocumentTypeName"].ToString(), ShortName = dr["DocumentTypeShortName"].ToString() };
                c.DocumentNumber = dr["DocumentNumber"].ToString();
                // NULL becomes default(DateTime), the same value Parameters writes back as NULL.
                c.DocumentExpirationDate = dr["DocumentExpirationDate"] as DateTime? ?? default(DateTime);
                c.UserLogin = dr["UserLogin"].ToString();
                // Taken exactly as stored, so PassOk and Update work with the saved salt and hash.
                c.password = dr["Password"].ToString();
                c.CBU = dr["CBU"].ToString();
                c.AliasCBU = dr["AliasCBU"].ToString();
                c.ActivationCode = dr["ActivationCode"].ToString();
                c.IdCasino = ToShort(dr["IdCasino"]);
                c.ContactDate.Email = dr["Email"].ToString();
                c.ContactDate.CelPhone = dr["CellPhone"].ToString();
                c.ContactDate.Phone = dr["Phone"].ToString();
                c.Address.AddAddress = dr["AddAddress"].ToString();
                c.Address.AddPC = dr["AddPC"].ToString();
                // A NULL id gives 0 through ToShort, and the join gives an empty name.
                c.Address.Town = new Town { IdTown = ToShort(dr["IdTown"]), Name = dr["TownName"].ToString() };
                c.Address.State = new State { IdState = ToShort(dr["IdState"]), Name = dr["StateName"].ToString() };
                c.Address.CountryAddress = new Country { IdCountry = ToShort(dr["IdCountry"]), Name = dr["CountryName"].ToString() };
                return c;
            }
        }

        private static short ToShort(object value)
        {
            // Convert.ToInt16 throws OverflowException for values outside -32768 to 32767.
            return value == DBNull.Value ? (short)0 : Convert.ToInt16(value);
        }

        private static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The text is encoded as UTF-8 first, so accented passwords hash the same on every
                // machine. The result is the lowercase hex of the 32-byte digest, 64 characters
                // long.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
            }
        }

        private static byte[] ToJpeg(Image image)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The image is written to memory rather than to disk, and the whole stream becomes
                // the result.
                image.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }
    }
}
