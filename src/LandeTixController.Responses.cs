/*
 * Appends timestamped error lines to a per-day log file and defines the plain property classes the
 * controller serializes as JSON replies, plus one database loader for a game's categories.
 * AddErrorLog(Exception) forwards to the string overload, which swallows every I/O failure so
 * logging never throws into a request. ResponseHelper is the shared envelope of code, description
 * and free-form data; the login, tax and payment-preference replies inherit it, while the other
 * reply classes stand alone. ResponseCategories.LoadxGame reads joined category rows for one
 * machine id and turns each row's content type into an image file name. Two static fields at the
 * end are shared by every controller instance and request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Http;
using System.Web;
using System.Web.Http.Cors;
using System.Data.SqlClient;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GST.Core.FWK.DataAccess;
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;


namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {

        static public void AddErrorLog(string Text)
        {
            // Built from DateTime.Now, so each local calendar day gets its own file named
            // "LandeTix", the eight-digit year-month-day, then "Error.log"; entries after midnight
            // land in the next day's file.
            String ARCHNAME = "LandeTix" + DateTime.Now.ToString("yyyyMMdd") + "Error.log";
            String Directorio = @"c:\GST\@Logs\APIS";
            // Any failure below (missing rights, full disk, locked path) is caught and dropped, so
            // the caller never sees an exception and that entry is simply lost.
            try
            {
                // The folder is created on first use; CreateDirectory also makes any missing
                // parent folders of the path.
                if (!System.IO.Directory.Exists(Directorio))
                {
                    System.IO.Directory.CreateDirectory(Directorio);
                }

                // FileMode.Append creates the file when absent and writes at its end;
                // FileShare.ReadWrite lets other requests and log viewers keep the same file open
                // at the same time.
                using (var fStream = new FileStream(Directorio + '\\' + ARCHNAME, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (var stw = new StreamWriter(fStream))
                    {
                        // Each entry is a millisecond timestamp, a comma, then the text; text from
                        // an exception usually holds its own line breaks, so one entry can span
                        // several lines.
                        stw.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + ',' + Text);
                    }
                }
            }
            catch
            {
            }
        }

        static public void AddErrorLog(Exception Exc)
        {
            // Exc must not be null: ToString is called here, outside the string overload's try, so
            // a null throws NullReferenceException to the caller.
            AddErrorLog(Exc.ToString());
        }

        /// <summary>
        /// Base reply envelope; ResponseData is dynamic, so Json.NET serializes whatever runtime
        /// object is placed in it.
        /// </summary>
        public class ResponseHelper
        {
            public int ResponseCode { get; set; }
            public string ResponseDesc { get; set; }
            public dynamic ResponseData { get; set; }
        }

        /// <summary>
        /// Inherits the envelope, so ResponseCode and ResponseDesc serialize at the same level as
        /// the client fields rather than nested.
        /// </summary>
        public class ResponseLogin : ResponseHelper
        {
            public long IdClient { get; set; }
            public DateTime? BirthDate { get; set; }
            public string LastName { get; set; }
            public string Name { get; set; }
            public string Sex { get; set; }
            public string Status { get; set; }
            public DateTime? CreateDate { get; set; }
            public string DocumentType { get; set; }
            public string DocumentNumber { get; set; }
            public string UserName { get; set; }
            public string Balance { get; set; }
            public string Cbu { get; set; }
            public string AliasCbu { get; set; }
            public string CanDepositCC { get; set; }
            public string Email { get; set; }
            public string AddAddress { get; set; }
            public short AddIdTown { get; set; }
            public string AddTown { get; set; }
            public short AddIdState { get; set; }
            public string AddState { get; set; }
            public short AddIdCountry { get; set; }
            public string AddCountry { get; set; }
            public string AddCP { get; set; }
            public ResponseLogin()
            {
            }
        }

        /// <summary>
        /// Does not derive from ResponseHelper, so a balance reply carries no code or description
        /// of its own; amounts are strings, leaving their formatting to whoever fills them.
        /// </summary>
        public class ResponseBalance
        {
            public long IdClient { get; set; }
            public string Balance { get; set; }
            public string Real { get; set; }
            public string Bonus { get; set; }
            public string Casheable { get; set; }
            public string PercentDone { get; set; }
            public string BonusStatus { get; set; }
            public ResponseBalance()
            {
            }
        }
        public class ResponseBonos
        {
            public int NoMvt { get; set; }
            public string Name { get; set; }
            public string DateStart { get; set; }
            public string Amount { get; set; }
            public string PercentDone { get; set; }
            public string Terms { get; set; }
            public bool MayCancel { get; set; }
            public string Status { get; set; }
            public ResponseBonos()
            {
            }
        }

        /// <summary>
        /// Declares its own code and description instead of inheriting, giving the same JSON names
        /// as ResponseHelper plus IdClient but without ResponseData.
        /// </summary>
        public class ResponseCreate
        {
            public int ResponseCode { get; set; }
            public string ResponseDesc { get; set; }
            public long IdClient { get; set; }
            public ResponseCreate()
            {
            }
        }

        /// <summary>
        /// Tax line reply; it inherits the envelope, so each tax object in a list also carries its
        /// own code, description and data fields.
        /// </summary>
        public class ResponseTax : ResponseHelper
        {
            public short IdTax { get; set; }
            public string Name { get; set; }
            public string ShortName { get; set; }
            public decimal Percentage { get; set; }
            public decimal TaxBase { get; set; }
            public decimal ToBuy { get; set; }
            public decimal TaxValue { get; set; }

            public ResponseTax()
            {
            }
        }

        /// <summary>
        /// Same code and description fields as ResponseHelper but no data field and no inheritance
        /// link, so it cannot be passed where a ResponseHelper is expected.
        /// </summary>
        public class ResponseMP
        {
            public int ResponseCode { get; set; }
            public string ResponseDesc { get; set; }
            public ResponseMP()
            {
            }
        }
        public class ResponseClientPayTrans
        {
            public string Msg { get; set; }
            public string Status { get; set; }

            public ResponseClientPayTrans()
            {
            }
        }

        public class ResponseClientMvt
        {
            public string TsMvt { get; set; }
            public string Duration { get; set; }
            public string Manufacturer { get; set; }
            public string Game { get; set; }
            public string Bet { get; set; }
            public string Paid { get; set; }
            public string GamesPlayed { get; set; }
            public string Amount { get; set; }
            public string InitBalance { get; set; }
            public string EndBalance { get; set; }
            public ResponseClientMvt()
            {
            }
        }

        public class ResponseClientMvtSport
        {
            public string IdBet { get; set; }
            public string TsMvt { get; set; }
            public string TsMvtPago { get; set; }
            public string Estado { get; set; }
            public string Apuesta { get; set; }
            public string Bet { get; set; }
            public string Paid { get; set; }
            public string InitBalance { get; set; }
            public ResponseClientMvtSport()
            {
            }
        }

        public class ResponseClientOp
        {
            public string TsMvt { get; set; }
            public string NoMvtGame { get; set; }
            public string Amount { get; set; }
            public string InitBalance { get; set; }
            public string EndBalance { get; set; }
            public string Operation { get; set; }
            public string Status { get; set; }
            public ResponseClientOp()
            {
            }
        }
        public class ResponseCountry
        {
            public int Code { get; set; }
            public string Desc { get; set; }
            public bool Default { get; set; }

            public ResponseCountry()
            {
            }
        }
        public class ResponseState
        {
            public int Code { get; set; }
            public string Desc { get; set; }

            public ResponseState()
            {
            }
        }

        public class ResponseCity
        {
            public int Code { get; set; }
            public string Desc { get; set; }
            public ResponseCity()
            {
            }
        }

        public class MercadoPagoResponse
        {
            public string PreferenceId { get; set; }
            public string Url { get; set; }
            public string UrlSandbox { get; set; }

            public MercadoPagoResponse()
            {
            }
        }
        /// <summary>
        /// Inherits the envelope and also nests a MercadoPagoResponse, so a preference id and its
        /// URLs can appear both inside ResponseMP and in the top-level PreferenceId and Url fields;
        /// serialization emits both sets.
        /// </summary>
        public class ResponseMPHelper : ResponseHelper
        {
            public MercadoPagoResponse ResponseMP { get; set; }
            public int NoAuxMVT { get; set; }
            public string LandeTixID { get; set; }
            public string UrlPreference { get; set; }
            public string UrlSandboxPreference { get; set; }
            public string ExternalReference { get; set; }
            public int IdClient { get; set; }
            public string PreferenceId { get; set; }
            public int YieldGTD { get; set; }
            public string YieldAliasPayPal { get; set; }
            public ResponseMPHelper()
            {
            }
        }


        public class ResponseGames
        {
            public int IdMachine { get; set; }
            public string Name { get; set; }
            public string Manufacturer { get; set; }
            public string IntegratorGameId { get; set; }
            public string Description { get; set; }
            public string imagen { get; set; }
            public string ContentType { get; set; }
            public string Integrator { get; set; }
            public Boolean Liked { get; set; }
            public string Features { get; set; }
            public string BetLimits { get; set; }
            public string Dealer { get; set; }
            public string Players { get; set; }
            public string imagen2 { get; set; }
            public string imagen3 { get; set; }


            /// <summary>
            /// Holds a list of the same shape that ResponseCategories.LoadxGame builds.
            /// </summary>
            public List<ResponseCategories> Categories { get; set; }
        }

        public class ResponseCategories
        {
            public int IdCategory { get; set; }
            public string Name { get; set; }
            public string ShortName { get; set; }
            public string IsLive { get; set; }
            public string imagen { get; set; }
            public string Type { get; set; }

            /// <summary>
            /// Returns one entry per category row joined to the given machine id; a machine with no
            /// rows gives an empty list, never null.
            /// </summary>
            public static List<ResponseCategories> LoadxGame(int IdGame)
            {
                // A new data server is created on each call from the shared DSN, so nothing is
                // kept between calls.
                DataServer dsDataServer = new MsSQLServer(DataAccess.DSN);
                List<ResponseCategories> lResponse = new List<ResponseCategories>();
                ResponseCategories CatResponse;


                // IdGame is an int, so only its digits reach the SQL text. SELECT * returns
                // IdCategory from both tables; the reader takes the first match, which equals the
                // other by the join condition.
                using (SqlDataReader dr = dsDataServer.GetReaderSQL(string.Format("SELECT * FROM LANDETIX_GameCategory ogc INNER JOIN LANDETIX_Categories oc ON ogc.IdCategory = oc.IdCategory WHERE ogc.IdMachine={0}", IdGame)))
                {
                    while (dr.Read())
                    {
                        CatResponse = new ResponseCategories();
                        CatResponse.IdCategory = Convert.ToInt32(dr["IdCategory"]);
                        // ToString on a DBNull value yields an empty string, so null text columns
                        // come back as "" rather than null.
                        CatResponse.Name = dr["Name"].ToString();
                        CatResponse.ShortName = dr["ShortName"].ToString();
                        // Read from the IsLiveGame column and kept as its string form, so the
                        // client receives text, not a boolean.
                        CatResponse.IsLive = dr["IsLiveGame"].ToString();
                        CatResponse.Type = dr["Type"].ToString();

                        // Switching on an object, each case matches only a string equal to the
                        // constant; DBNull or any other content type leaves imagen null. For
                        // example IdCategory 12 with "image/png" gives "12.png".
                        switch (dr["ContentType"])
                        {
                            case "image/jpeg":
                                CatResponse.imagen = CatResponse.IdCategory.ToString() + ".jpg";
                                break;
                            case "image/png":
                                CatResponse.imagen = CatResponse.IdCategory.ToString() + ".png";
                                break;
                            case "image/gif":
                                CatResponse.imagen = CatResponse.IdCategory.ToString() + ".gif";
                                break;
                        }
                        lResponse.Add(CatResponse);

                    }
                }
                return lResponse;
            }

        }

        public class ResponseBanners
        {
            public string Name { get; set; }
            public string imagen { get; set; }
            public string ContentType { get; set; }
            public string URL { get; set; }
        }

        /// <summary>
        /// Static, so one thread reference is shared by all controller instances; Web API creates a
        /// controller per request, and this stays null until some code assigns it.
        /// </summary>
        static public Thread HiloMesas = null;
        /// <summary>
        /// Readonly and static, so every request locks the same object and its identity never
        /// changes.
        /// </summary>
        static readonly object lockObject = new object();
    }
}
