/*
 * Handles client password maintenance and quotes the tax on an online MercadoPago purchase.
 * PassRecovery finds a client by email, optionally checks the username against it, and gives the
 * client a random eight-character password. It mails that password using a stored HTML template,
 * then saves the client, reopens its options and clears its login attempts, all inside one
 * transaction on _Server. UpdatePass checks that the client is enabled, that the new password
 * passes the strength rules and that the old password matches, then saves the change and writes a
 * note. GetMercadoPagoTax applies the first tax configured for the online purchase operation to an
 * amount, and MPGetToken obtains an OAuth access token with the configured client credentials.
 */
using System;
using System.Data.SqlClient;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using GST.Core.AccessControl;
using GST.Core.Security;
using GST.Core.Teller;
using GST.Core.FWK.DataAccess;
using GST.Core.CasinoOnline;
using System.Collections.Generic;
using GST.Library;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using System.Net.Mail;
using MercadoPago.Client;
using MercadoPago.Config;
using MercadoPago.Client.Common;
using MercadoPago.Client.Payment;
using MercadoPago.Resource.Payment;
using System.Dynamic;
using Client = GST.Core.Security.Client;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {
        /// <summary>
        /// Result codes are 0 for success, 1 for an unknown email, 2 for a username mismatch or a
        /// failed save, 3 for a malformed email and 5 when building or sending the mail fails.
        /// Every exit after BeginTransaction either aborts or ends the transaction.
        /// </summary>
        [System.Web.Http.Cors.EnableCors("*", "*", "*")]
        [Route("api/LandeTix/PassRecovery")]
        [HttpPost]
        public ResponseHelper PassRecovery(JObject jsonData)
        {
            DataServer _Server = new MsSQLServer(DataAccess.DSN);
            ResponseHelper respuesta = new ResponseHelper();
            String userName = String.Empty;




            // Email is required: if the property is missing, the dynamic access throws before any
            // try block. Building a MailAddress serves only as a format check, because its
            // constructor throws on malformed input, which becomes code 3.
            string email = ((dynamic)jsonData).Email.Value;
            try
            {
                var v = new System.Net.Mail.MailAddress(email);
            }
            catch
            {
                respuesta.ResponseCode = 3;
                respuesta.ResponseDesc = "Debe ingresar un correo elecronico valido";
                return respuesta;
            }

            // UserName is optional. When it is absent, the dynamic lookup throws, the exception is
            // swallowed and userName stays empty, which later skips the username comparison.
            try
            {
                 userName = ((dynamic)jsonData).UserName.Value;
            }catch { }





            // The transaction is opened before the lookup so that the client and option updates
            // made later on _Server commit or roll back together.
            _Server.BeginTransaction();
            Client cl;
            ClientOptions clientOptions;
            try
            {
                // A client that cannot be found shows up as an exception from the load, or from
                // building its options, and is reported as code 1.
                cl = Client.LoadClientEmail(email);
                clientOptions = new ClientOptions(cl.IdClient);
            }
            catch (Exception)
            {
                respuesta.ResponseCode = 1;
                respuesta.ResponseDesc = "Usuario o Email no identificado";
                _Server.AbortTransaccion();
                return respuesta;
            }
            
            // Verifico usuario
            
            if ((cl.UserLogin != userName) && (userName != string.Empty))
            {
                // This branch runs only when a username was supplied and differs from the client's
                // login. It returns the same message as an unknown email.
                respuesta.ResponseCode = 2;
                respuesta.ResponseDesc = "Usuario o Email no identificado";
                _Server.AbortTransaccion();
                return respuesta;
            }
            // Pongo una clave aleatoria
            string Password = PasswordHelper.GenerateRandomPassword(8);
            // The new password is only assigned in memory here. Nothing is written until cl.Update
            // below, which runs after the mail has been sent.
            cl.PasswordEnc = Password;



            try { 
                // cargo template
                string body="";
                // Template row IdMail=1 holds a URL-encoded HTML body. If the row is missing, body
                // stays empty and the replacements below change nothing.
                using (SqlDataReader dr = _Server.GetReaderSQL("Select * from Landetix_MailsBody Where IdMail=1")) { 
                    if (dr.Read())
                    {
                        body = HttpUtility.UrlDecode(dr["BodyHTML"].ToString());
                    }
                }
                // The placeholders are replaced literally and case-sensitively, so %name% in lower
                // case would be left as it is.
                body = body.Replace("%Name%", cl.Name);
                body = body.Replace("%LastName%", cl.LastName);
                body = body.Replace("%Username%", cl.UserLogin);
                body = body.Replace("%Password%", Password);


                // Envio mail
                SendMail(cl.ContactDate.Email, "Recuperacion de Contraseña", body);
                // The note is written after the send. Any exception from the template read, the
                // mail or the note ends in code 5 with the exception message appended, and the
                // abort means the new password is never saved.
                ClientNotes.Insert(cl.IdClient, "Recuperacion de Contraseña", Configure.UserCreate);
            }
            catch(Exception ex) {
                respuesta.ResponseCode = 5;
                respuesta.ResponseDesc = "Error al Enviar Usuario por Mail\n\r" + ex.Message;
                _Server.AbortTransaccion();
                return respuesta;
            }



            // Modifico
            try
            {
                // Saves run in this order: the client with its new password, then the options
                // reopened with Closed = false, then a reset of the login attempt counter.
                // EndTransaction is reached only if all of them succeed; otherwise the method
                // returns code 2 and aborts.
                cl.Update(_Server, null, null);
                clientOptions.Closed = false;
                clientOptions.Update(Configure.UserCreate, _Server);
                LoginAttemptCounter.ResetLoginAttempts(cl.IdClient);

                _Server.EndTransaction();
            }
            catch
            {
                respuesta.ResponseCode = 2;
                respuesta.ResponseDesc = "Error al modificar";
                _Server.AbortTransaccion();
                return respuesta;
            }



            respuesta.ResponseCode = 0;
            respuesta.ResponseDesc = "OK";
            return respuesta;
        }

        /// <summary>
        /// Result codes are 0 for success, 1 for an unknown user, 4 for a client that is not
        /// enabled, 2 for a new password that fails validation or a failed save, and 3 for a wrong
        /// current password.
        /// </summary>
        [System.Web.Http.Cors.EnableCors("*", "*", "*")]
        [Route("api/LandeTix/UpdatePass")]
        [HttpPost]
        public ResponseHelper UpdatePass(JObject jsonData)
        {
            DataServer _Server = new MsSQLServer(DataAccess.DSN);
            Client cl;
           


            ResponseHelper response = new ResponseHelper();

            // All three fields are required. A missing one throws from the dynamic access before
            // the transaction is opened.
            string UserName = ((dynamic)jsonData).UserName.Value;
            string OldPassword = ((dynamic)jsonData).Password.Value;
            string NewPassword = ((dynamic)jsonData).NewPassword.Value;


            _Server.BeginTransaction();
            try
            {
                cl = Client.LoadClientUserName(UserName);
            }
            catch (Exception)
            {
                response.ResponseCode = 1;
                response.ResponseDesc = "No existe el cliente";
                _Server.AbortTransaccion();
                return response;


            }
            // Any status other than Enable is rejected, and the message always describes it as
            // pending confirmation.
            if (cl.Status != EnStatusClient.Enable)
            {
                response.ResponseCode = 4;
                response.ResponseDesc = "Cliente pendiente de confirmacion";
                _Server.AbortTransaccion();
                return response;
            }

            // Strength rules are passed as combined flags with a length range of 8 to 20. Validate
            // reports a failure by throwing, which is mapped to code 2.
            PasswordHelper passwordHelper = new PasswordHelper(enOptionsPasswords.useDigit | enOptionsPasswords.useLowercase | enOptionsPasswords.useNotRepeatedChar | enOptionsPasswords.useSpecialChar | enOptionsPasswords.useUppercase, false, 8, 20);
            try
            {
                passwordHelper.Validate(NewPassword);
            }
            catch (Exception)
            {
                response.ResponseCode = 2;
                response.ResponseDesc = "Por seguridad, su clave debe tener al menos 8 caracteres. Contener números y letras";
                _Server.AbortTransaccion();
                return response;
            }


            // The old password is checked only after the new one passes validation, so a weak new
            // password is reported as code 2 even when the old one is also wrong.
            if (!cl.PassOk(OldPassword))
            {
                response.ResponseCode = 3;
                response.ResponseDesc = "Clave Erronea";
                _Server.AbortTransaccion();
                return response;
            }

            // The note is written inside the same try as the update, so a failure writing the note
            // also aborts the password change.
            cl.PasswordEnc = NewPassword;
            try
            {
                cl.Update(_Server, null, null);
                ClientNotes.Insert(cl.IdClient, "Cambio de Contraseña", Configure.UserCreate);
            }
            catch
            {
                response.ResponseCode = 2;
                response.ResponseDesc = "Error al modificar";
                _Server.AbortTransaccion();
                return response;
            }



            // The commit happens only here, after both the update and the note have succeeded.
            response.ResponseCode = 0;
            response.ResponseDesc = "Actualización exitosa.";
            _Server.EndTransaction();
            return response;
        }


        [Route("api/LandeTix/GetMercadoPagoTax")]
        [HttpPost]
        public ResponseTax GetMercadoPagoTax(JObject jsonData)
        {
            decimal Amount= 0;
            try
            {
                // Amount is optional: if it is missing or cannot be parsed, it stays 0 and a tax
                // is still computed. The eu-ES culture treats a comma as the decimal separator, so
                // "1500,50" becomes 1500.50.
                Amount = Convert.ToDecimal(((dynamic)jsonData).Amount.Value, new System.Globalization.CultureInfo("eu-ES"));
            }
            catch { }

            ResponseTax response = new ResponseTax();
            try { 
                // Only the first tax returned for the operation is used. ResponseCode 2 here means
                // a tax applies, not that an error occurred; 0 means no tax is configured.
                var txs = Tax.LoadTaxesByOperation(Convert.ToInt16( TypeOperation.enOperation.MPCompraOnline));
                if (txs.Count  > 0)
                {
                    decimal taxbase = 0;
                    decimal buy = 0;
                    decimal tax = 0;
                    // Percentage is stored as a percent and divided by 100 into a rate, so 3
                    // becomes 0.03. CalcTaxBuy returns its three results through the ref
                    // parameters.
                    Tax.CalcTaxBuy(Amount, (txs[0].Percentage / 100), ref  taxbase, ref  buy, ref  tax);
                    response.IdTax = txs[0].IdTax;
                    response.Name = txs[0].Name;
                    response.ShortName = txs[0].ShortName;
                    response.Percentage = txs[0].Percentage;
                    response.TaxBase = taxbase;
                    response.ToBuy = buy;
                    response.TaxValue = tax;
                    response.ResponseCode = 2;
                    // The tax value is formatted to two decimals and any comma is turned into a
                    // dot, so the message reads like "$45.00" whatever the server culture.
                    response.ResponseDesc = "Retención por compra online: $" + response.TaxValue.ToString("0.00").Replace(",",".") +" (" + txs[0].Percentage.ToString("0.00") + " %)";
                }
                else
                {
                    response.ResponseCode = 0;
                    response.ResponseDesc = "OK";

                }
            }
            catch ( Exception ex)
            {
                // Any failure is logged to the MercadoPago log and reported as code 1 with a fixed
                // message.
                Logger.AddMP("GetMercadoPagoTax Error:" + ex.Message);
                response.ResponseCode = 1;
                response.ResponseDesc = "Se produjo un error al obtener impuesto.";
            }

            return response;
        }


        /// <summary>
        /// NonAction keeps this public helper from being routed as an endpoint. Because the
        /// relative path starts with a slash, the request goes to /oauth/token at the root of the
        /// configured host, and any path in the base URL is dropped.
        /// </summary>
        [NonAction]
        public string MPGetToken()
        {
            HttpWebRequest httpWebRequestToken = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Configure.MercadoPagoPaymentsURL), "/oauth/token"));
            httpWebRequestToken.ContentType = "application/json";
            httpWebRequestToken.Method = "POST";
            string ClientId = Configure.MPClientId;
            string ClientSecret = Configure.MPClientSecret;
            String jsontoken = "{\"grant_type\":\"client_credentials\",\"client_id\":\"" + ClientId + "\",\"client_secret\":\"" + ClientSecret + "\"}";
            using (StreamWriter streamWriterToken = new StreamWriter(httpWebRequestToken.GetRequestStream()))
            {
                streamWriterToken.Write(jsontoken);
                streamWriterToken.Flush();
                streamWriterToken.Close();
            }

            // Nothing here catches a failure, so a connection error or an error status from
            // GetResponse propagates to the caller as a WebException.
            HttpWebResponse httpWebResponseToken = (HttpWebResponse)httpWebRequestToken.GetResponse();
            string resultToken = "";
            using (StreamReader streamReaderToken = new StreamReader(httpWebResponseToken.GetResponseStream()))
            {
                resultToken = streamReaderToken.ReadToEnd();
            }


            // The reply is read dynamically. If access_token is missing, reading .Value throws
            // rather than returning an empty token.
            dynamic jResponse = JsonConvert.DeserializeObject(resultToken);
            string token = jResponse.access_token.Value;
            return token;
        }


    }
}
