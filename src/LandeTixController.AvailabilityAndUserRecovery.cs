/*
 * Answers the registration form's availability checks for user name, email, cell phone and
 * document number, and mails a forgotten user name. The user name and email checks treat any
 * exception from the client load as "available". The cell phone and document checks query the
 * Clients table directly, using quoted literals. UserRecovery validates the email, loads the
 * client, fills a stored HTML template and mails it, then logs a client note. Every endpoint
 * returns a ResponseHelper, with code 0 meaning available or sent.
 */
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using Client = GST.Core.Security.Client;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/UserAvailable")]
        [HttpPost]
        public ResponseHelper UserAvailable([FromBody] JObject jsonData)
        {
            var jResponse = new ResponseHelper();

            string username = ((dynamic)jsonData).UserName.Value;
            string password = ((dynamic)jsonData).Password.Value;

            Client client;

            // The policy requires numbers, lower and upper case letters and special characters,
            // plus the UseDistint option, with a length of 8 to 20 characters.
            PasswordHelper ph = new PasswordHelper(enOptionsPasswords.UseNumber | enOptionsPasswords.UseLower | enOptionsPasswords.UseUpper | enOptionsPasswords.UseEspecial | enOptionsPasswords.UseDistint, false, 8, 20);
            try
            {

                // The password is checked before the name, so a weak password returns code 2 even
                // when the name is already taken.
                ph.Validate(password);

            }
            catch (Exception)
            {
                jResponse.ResponseCode = 2;
                jResponse.ResponseDesc = "Por seguridad, su clave debe tener al menos 8 caracteres. Contener números y letras";
                return jResponse;
            }


            try
            {
                // Any exception from this load, not only a missing client, leads to code 0.
                client = Client.LoadClientUserName(username);
            }
            catch (Exception)
            {
                jResponse.ResponseCode = 0;
                jResponse.ResponseDesc = "Usuario Disponible";
                return jResponse;
            }


            jResponse.ResponseCode = 1;
            jResponse.ResponseDesc = "Usuario en uso";
            return jResponse;

        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/EmailAvailable")]
        [HttpPost]
        public ResponseHelper EmailAvailable([FromBody] JObject jsonData)
        {
            var jResponse = new ResponseHelper();

            string email = ((dynamic)jsonData).Email.Value;

            try
            {
                // The loaded client is not used. Only whether the load throws decides the answer,
                // as with user names.
                Client client = Client.LoadClientEmail(email);
            }
            catch (Exception)
            {
                jResponse.ResponseCode = 0;
                jResponse.ResponseDesc = "Email Disponible";
                return jResponse;
            }


            jResponse.ResponseCode = 1;
            jResponse.ResponseDesc = "Email en uso";
            return jResponse;

        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/CellAvailable")]
        [HttpPost]
        public ResponseHelper CellAvailable([FromBody] JObject jsonData)
        {
            DataServer data = new MsSQLServer(DataAccess.DSN);
            var jResponse = new ResponseHelper();

            string cellphone = ((dynamic)jsonData).CellPhone.Value;
            // Quotes are doubled so the value stays inside the SQL literal. The characters [, %
            // and _ are bracketed so LIKE matches them as plain characters. A null value becomes
            // an empty string, and the pattern then matches every non-null CellPhone.
            string safeCellphone = (cellphone ?? string.Empty).Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");

            // This is a substring search, so 5551234 counts as in use when a stored number such as
            // 0115551234 contains it.
            using (SqlDataReader drClient = data.GetReaderSQL(String.Format("SELECT cl.Email FROM dbo.Clients cl WHERE cl.CellPhone LIKE '%{0}%'", safeCellphone)))
            {
                if (drClient.Read())
                {
                    jResponse.ResponseCode = 1;
                    jResponse.ResponseDesc = "Celular en uso";
                    return jResponse;
                }
            }

            jResponse.ResponseCode = 0;
            jResponse.ResponseDesc = "Celular Disponible";
            return jResponse;

        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/DocumentAvailable")]
        [HttpPost]
        public ResponseHelper DocumentAvailable([FromBody] JObject jsonData)
        {
            DataServer data = new MsSQLServer(DataAccess.DSN);
            var jResponse = new ResponseHelper();

            string document = ((dynamic)jsonData).DocumentNumber.Value;
            // Only quotes are doubled here, because the comparison uses = rather than LIKE. A null
            // value becomes an empty string and matches only an empty stored document.
            string safeDocument = (document ?? string.Empty).Replace("'", "''");

            using (SqlDataReader drClient = data.GetReaderSQL(String.Format("SELECT cl.DocumentNumber FROM dbo.Clients cl WHERE cl.DocumentNumber = '{0}'", safeDocument)))
            {
                if (drClient.Read())
                {
                    jResponse.ResponseCode = 1;
                    jResponse.ResponseDesc = "Documento en uso";
                    return jResponse;
                }
            }

            jResponse.ResponseCode = 0;
            jResponse.ResponseDesc = "Documento Disponible";
            return jResponse;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/UserRecovery")]
        [HttpPost]
        public ResponseHelper UserRecovery([FromBody] JObject jsonData)
        {
            DataServer data = new MsSQLServer(DataAccess.DSN);
            var jResponse = new ResponseHelper();

            string email = ((dynamic)jsonData).Email.Value;

            try
            {
                // MailAddress throws on a malformed or null address, so code 3 is returned before
                // any database read.
                MailAddress m = new MailAddress(email);
            }
            catch
            {
                jResponse.ResponseCode = 3;
                jResponse.ResponseDesc = "Debe ingresar un correo elecronico valido";
                return jResponse;
            }


            Client client;

            try
            {
                client = Client.LoadClientEmail(email);
            }
            catch (Exception)
            {
                jResponse.ResponseCode = 1;
                jResponse.ResponseDesc = "No existe el cliente";
                return jResponse;
            }

            try
            {


                string HTMLDecode = string.Empty;
                // Template row IdMail 2 holds a URL-encoded body. When that row is missing, the
                // body stays empty and an empty mail is still sent.
                using (SqlDataReader drPlantillas = data.GetReaderSQL("Select * from Landetix_MailsBody Where IdMail=2"))
                {
                    if (drPlantillas.Read())
                    {
                        HTMLDecode = HttpUtility.UrlDecode(drPlantillas["BodyHTML"].ToString());
                    }
                }

                // Client values are HTML-encoded before they go into the template, so a name
                // containing < or & shows as text in the HTML mail.
                HTMLDecode = HTMLDecode.Replace("%Name%", HttpUtility.HtmlEncode(client.Name));
                HTMLDecode = HTMLDecode.Replace("%LastName%", HttpUtility.HtmlEncode(client.LastName));
                HTMLDecode = HTMLDecode.Replace("%Username%", HttpUtility.HtmlEncode(client.UserLogin));
                SendMail(client.ContactDate.Email, "Recuperacion de Usuario", HTMLDecode);
                // The note is written only after the send succeeds. A failure in the template
                // read, the send or the note returns code 5 together with the exception message.
                GST.Core.CasinoOnline.ClientNotes.Insert(client.IdClient, "Recuperacion de Usuario", Configure.UserCreate);
            }
            catch (Exception e)
            {
                jResponse.ResponseCode = 5;
                jResponse.ResponseDesc = "Error al Enviar Usuario por Mail\n\r" + e.Message;
                return jResponse;
            }

            jResponse.ResponseCode = 0;
            jResponse.ResponseDesc = "OK";

            return jResponse;

        }
    }
}
