/*
 * Handles account activation. The endpoints confirm a user name with its emailed code, resend a
 * new code, and deactivate an account after a password check. Each one reads fields from the
 * posted JSON, loads the client by user name and reports the outcome through ResponseLogin codes,
 * where 0 means success. Two helpers support them: SendMail delivers HTML mail using the stored
 * mail setup, and GetRandom builds the activation codes that resendCode stores and mails.
 */
using GST.Core.AccessControl;
using System;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;
using DataAccess = GST.Core.FWK.DataAccess.DataAccess;
using GST.Core.Security;
using GST.Core.CasinoOnline;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GST.Core.FWK;

using MercadoPago;
using System.Net.Mail;
using GST.Core.FWK.CoreConfigurations;
using System.Drawing.Imaging;
using System.Web;
using System.IO;

namespace CasinoOL.Controllers 
{
    public partial class LandeTixController : ApiController
    {
        [NonAction]
        public void SendMail(string pMail, string pSubject, string pTxt)
        {
            // Mail.Load supplies the sender address, host, port and optional login used for every
            // message.
            var mailSetup = Mail.Load();

            System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage();
            mail.From = new System.Net.Mail.MailAddress(mailSetup.MailDirection);
            mail.Subject = pSubject;
            mail.To.Add(pMail);

            System.Net.Mail.SmtpClient SMTP = new System.Net.Mail.SmtpClient(mailSetup.Host, mailSetup.Port);

            // Set only with credentials: Mono has no default (Windows) credentials and throws on true.
            if (mailSetup.UseCredentials)
            {
                SMTP.UseDefaultCredentials = !mailSetup.UseCredentials;
                SMTP.Credentials = new NetworkCredential(mailSetup.UserCredentials, mailSetup.Password);
                // SSL is switched on only together with credentials. Without credentials, the
                // client sends using the SmtpClient defaults.
                SMTP.EnableSsl = true;
            }

            mail.Body = pTxt;
            mail.IsBodyHtml = true;
            mail.BodyEncoding = System.Text.Encoding.UTF8;

            // Both objects are disposed after Send, even when Send throws, so the exception still
            // reaches the caller.
            using (mail) using (SMTP) SMTP.Send(mail);
        }

        /// <summary>
        /// Returns length characters drawn from A-Z and 0-9. Each character reads four bytes from a
        /// cryptographic generator as an unsigned int and reduces it modulo 36; a value of 40 gives
        /// index 4, which is 'E'. A length of 0 yields an empty string.
        /// </summary>
        public static string GetRandom(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                var result = new string(
                    Enumerable.Repeat(chars, length).Select(s =>
                    {
                        var buffer = new byte[4];
                        random.GetBytes(buffer);
                        return s[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)s.Length)];
                    }).ToArray());

                return result;
            }
        }


        //MÉTODOS PARA LA ACTIVACIÓN DEL USUARIO

        [EnableCors(origins: "*", headers: "*", methods:"*")]
        [Route("api/LandeTix/confirmUserName")]
        [HttpPost]
        public ResponseLogin confirmUserName(Newtonsoft.Json.Linq.JObject jsonData)
        {
            DataServer Conn = new MsSQLServer(DataAccess.DSN);
            ResponseLogin rv = new ResponseLogin();
            // JSON property lookup here is case sensitive. A missing userName or Code makes the
            // dynamic access throw before the transaction begins, so the request fails outside the
            // response codes.
            string strUserName = (string)((dynamic)jsonData).userName.Value;
            string strCode = (string)((dynamic)jsonData).Code.Value;
            // The transaction covers both the client load and the status update. Every failing
            // branch aborts it before returning.
            Conn.BeginTransaction();
            GST.Core.Security.Client client;
            try
            {
                client = GST.Core.Security.Client.LoadClientUserName(strUserName, Conn);
            }
            catch
            {
                rv.ResponseCode = 1;
                rv.ResponseDesc = "No existe el cliente" ; 
                Conn.AbortTransaccion();
                return rv;
            }

            // Plain string equality, so the submitted code must match exactly, including case.
            if (client.ActivationCode == strCode)
            {
                client.Status = (GST.Core.Security.EnStatusClient.Activated);
                try
                {
                    client.Update(Conn);
                    rv.ResponseCode = 0;
                    rv.ResponseDesc = "Ok";
                }
                catch
                {
                    rv.ResponseCode = 2;
                    rv.ResponseDesc = "Error al modificar";
                    Conn.AbortTransaccion();
                    return rv;
                }

            }
            else
            {
                rv.ResponseCode = 3;
                rv.ResponseDesc = "Codigo Erroneo";
                Conn.AbortTransaccion();
                return rv;
            }
            Conn.EndTransaction();

            // The note is written after the commit. If ClientNotes.Insert fails, the client stays
            // activated and the failure surfaces as an exception rather than as a response code.
            GST.Core.CasinoOnline.ClientNotes.Insert(client.IdClient, "Activacion por Plataforma  Web", Configure.UserCreate);
            return rv;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/resendCode")]
        [HttpPost]
        public ResponseLogin resendCode(Newtonsoft.Json.Linq.JObject jsonData)
        {
            DataServer Conn = new MsSQLServer(DataAccess.DSN);
            ResponseLogin rv = new ResponseLogin();
            string strUserName = (string)((dynamic)jsonData).userName.Value;
            GST.Core.Security.Client client;
            try
            {
                client = GST.Core.Security.Client.LoadClientUserName(strUserName, Conn);
            }
            catch
            {
                rv.ResponseCode = 1;
                rv.ResponseDesc = "No existe el cliente";
                return rv;
            }
            try
            {
                // The new four-character code replaces the old one in memory only. It reaches the
                // database through the Update below, and once that succeeds the earlier code no
                // longer matches.
                client.ActivationCode = GetRandom(4);
                // The note is inserted before Update, so it is recorded even when saving the code
                // fails with code 2.
                GST.Core.CasinoOnline.ClientNotes.Insert(client.IdClient, "Reenvio de codigo de activacion por Plataforma Web", Configure.UserCreate);
                try
                {
                    client.Update(Conn);

                }catch
                {
                    rv.ResponseCode = 2;
                    rv.ResponseDesc = "Error al Generar codigo";
                    return rv;
                }
                // The mail body is the configured message followed by the code in bold. A send
                // failure returns code 1, the same code used for an unknown user.
                string txtMail = Configure.ActivationMessage + " <b>" + client.ActivationCode + "</b>";
                SendMail(client.ContactDate.Email, "Código de Activación", txtMail);
            }
            catch
            {
                rv.ResponseCode = 1;
                rv.ResponseDesc = "Error al enviar el correo";
                return rv;
            }
            rv.ResponseCode = 0;
            rv.ResponseDesc = "Ok";
            return rv;
        }


        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/downUserName")]
        [HttpPost]
        public ResponseLogin downUserName(Newtonsoft.Json.Linq.JObject jsonData)
        {
            // This endpoint reads UserName and Password with a capital first letter, unlike the
            // other two endpoints.
            string strUserName = (string)((dynamic)jsonData).UserName.Value;
            string Password = (string)((dynamic)jsonData).Password.Value;

            ResponseLogin rv = new ResponseLogin();
            DataServer Conn = new MsSQLServer(DataAccess.DSN);
            GST.Core.Security.Client client;
            ClientOptions ClientOptions;
            try
            {
                // This load is made without Conn. Only ClientOptions.Update below uses that
                // connection.
                client = GST.Core.Security.Client.LoadClientUserName(strUserName);
                ClientOptions = new ClientOptions(client.IdClient);
            }

            catch (Exception)
            {
                // A missing user and a failed options load give the same message as a wrong
                // password, with code 1 instead of 3.
                rv.ResponseCode = 1;
                rv.ResponseDesc = "Usuario o contraseña inválido";
                return rv;
            }

            // When the password matches, the options are set inactive and saved, a notice is
            // mailed, and rv is returned as constructed, with no code set here.
            if (client.PassOk(Password))
            {
                GST.Core.CasinoOnline.ClientNotes.Insert(client.IdClient, "Desactivacion por Plataforma Web", Configure.UserCreate);
                ClientOptions.Active = false;
                ClientOptions.Update(Configure.UserCreate, Conn);
                SendMail(client.ContactDate.Email, "Desactivacion de Usuario", "Su usuario ha sido desactivado por su solicitud");
            }
            else
            {
                rv.ResponseCode = 3;
                rv.ResponseDesc = "Usuario o contraseña inválido";
                return rv;
            }

            return rv;
        }
    }
}
