/*
 * Handles a POST that registers a new casino client from a JSON body and returns a ResponseCreate.
 * Its ResponseCode is 0 on success, 1 to 3 for a duplicate or missing identifier, and 99 for any
 * exception caught inside the try. Field values are read from the JObject first. One transaction
 * on sourceServer then covers the uniqueness checks, the Client insert and the rows keyed by the
 * new IdClient: options, default profiles, document images and point of sale. The transaction is
 * committed before the notes and the activation e-mail, whose failures are swallowed so they
 * cannot undo a created client.
 */
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.Security;
using GST.Core.FWK.DataAccess;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Hosting;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Results;
using System.Net.Mail;
using MercadoPago;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GST.Core;
using SDK = MercadoPago;
using System.Xml.Linq;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {
        #region  Methods ClientOnLine
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/CreateClient")]
        [HttpPost]
        public ResponseCreate CreateClient(JObject Obj)
        {
            DataServer sourceServer = new MsSQLServer(DataAccess.DSN);
            ResponseCreate respuesta = new ResponseCreate();
            // Each required field is read by a dynamic member access on the JObject. If a property
            // is absent, or its value is not a JSON string, the access or the string assignment
            // throws before the try below, so the exception leaves the method instead of becoming
            // code 99.
            string documentNumber = ((dynamic)Obj).DocumentNumber.Value;
            string idDocumentType = ((dynamic)Obj).IdDocumentType.Value;
            string Clave = ((dynamic)Obj).Password.Value;
            string Email = ((dynamic)Obj).Email.Value;
            string Nombre = ((dynamic)Obj).Name.Value;
            string Paterno = ((dynamic)Obj).LastName.Value;
            string Sex = ((dynamic)Obj).Sex.Value;
            string BirthDay = ((dynamic)Obj).BirthDate.Value;
            string DocumentExpirationDate = ((dynamic)Obj).DocumentExpirationDate.Value;
            string IdCivilStatus = ((dynamic)Obj).IdCivilStatus.Value;
            string CountryBorn = ((dynamic)Obj).CountryBorn.Value;
            string CelPhone = ((dynamic)Obj).CelPhone.Value;
            string Phone = ((dynamic)Obj).Phone.Value;
            string AddAddress = ((dynamic)Obj).AddAddress.Value;
            string AddPC = ((dynamic)Obj).AddPC.Value;
            string CountryAddress = ((dynamic)Obj).CountryAddress.Value;
            string IdState = ((dynamic)Obj).IdState.Value;
            string IdTown = ((dynamic)Obj).IdTown.Value;
            string UserName = ((dynamic)Obj).UserName.Value;
            string Photo = string.Empty;
            string DocumentFront = string.Empty;
            string DocumentBack = string.Empty;
            string PointSale = string.Empty;
            // For these optional fields a missing property throws, the empty catch ignores it, and
            // the variable stays string.Empty, which later checks treat as not supplied.
            try
            {
                Photo = ((dynamic)Obj).Photo.Value;
            }
            catch { }
            try
            {
                DocumentFront = ((dynamic)Obj).DocumentFront.Value;
            }
            catch { }
            try
            {
                DocumentBack = ((dynamic)Obj).DocumentBack.Value;
            }
            catch { }
            try
            {
                PointSale = ((dynamic)Obj).PointSale.Value;
            }
            catch { }

            // Every early return below calls AbortTransaccion first, so the transaction opened
            // here is never left pending.
            sourceServer.BeginTransaction();
            try
            {
                // "X" is a sentinel meaning no row was found; the same variable is reused as a
                // flag by the later lookups, where "E" means a match.
                string existData = "X";

                // Single quotes in the value are doubled so they stay inside the SQL string
                // literal, e.g. O'Neil becomes O''Neil.
                using (SqlDataReader dr = sourceServer.GetReaderSQL(string.Format("SELECT cl.Status FROM dbo.Clients cl WHERE cl.DocumentNumber = '{0}'", (documentNumber ?? string.Empty).Replace("'", "''"))))
                {
                    if (dr.Read())
                    {
                        existData = dr["Status"].ToString();
                    }
                }
                // A found row stores its Status in place of the sentinel, and any value other than
                // "X" returns code 1.
                if (existData != "X")
                {
                    sourceServer.AbortTransaccion();
                    respuesta.ResponseCode = 1;
                    respuesta.ResponseDesc = "El Documento ingresado se encuetra registrado";
                    return respuesta;
                }
                // The user name is required, and an empty one returns code 2 before any lookup; a
                // non-empty name already stored as a UserLogin sets the flag.
                if (UserName != string.Empty)
                {
                    using (SqlDataReader dr = sourceServer.GetReaderSQL(string.Format("SELECT cl.Email FROM dbo.Clients cl WHERE cl.UserLogin = '{0}'", (UserName ?? string.Empty).Replace("'", "''"))))
                    {
                        if (dr.Read())
                        {
                            existData = "E";
                        }
                    }
                }
                else
                {
                    sourceServer.AbortTransaccion();
                    respuesta.ResponseCode = 2;
                    respuesta.ResponseDesc = "El usuario no se encuentra definido";
                    return respuesta;
                }
                // Code 2 is shared by a missing user name, a taken user name and a taken cell
                // phone, so callers can tell them apart only by ResponseDesc.
                if (existData == "E")
                {
                    sourceServer.AbortTransaccion();
                    respuesta.ResponseCode = 2;
                    respuesta.ResponseDesc = "El usuario ya existe.";
                    return respuesta;
                }
                // Each "E" test follows its own lookup and returns on a match, so reaching this
                // lookup means the flag is not "E". An empty cell phone or e-mail skips its
                // uniqueness check.
                if (CelPhone != string.Empty)
                {
                    using (SqlDataReader dr = sourceServer.GetReaderSQL(string.Format("SELECT cl.Email FROM dbo.Clients cl WHERE cl.CellPhone = '{0}'", (CelPhone ?? string.Empty).Replace("'", "''"))))
                    {
                        if (dr.Read())
                        {
                            existData = "E";
                        }
                    }
                }
                if (existData == "E")
                {
                    sourceServer.AbortTransaccion();
                    respuesta.ResponseCode = 2;
                    respuesta.ResponseDesc = "El Celular ingresado ya existe.";
                    return respuesta;
                }
                if (Email != string.Empty)
                {
                    using (SqlDataReader dr = sourceServer.GetReaderSQL(string.Format("SELECT cl.Email FROM dbo.Clients cl WHERE cl.Email = '{0}'", (Email ?? string.Empty).Replace("'", "''"))))
                    {
                        if (dr.Read())
                        {
                            existData = "E";
                        }
                    }
                }
                if (existData == "E")
                {
                    sourceServer.AbortTransaccion();
                    respuesta.ResponseCode = 3;
                    respuesta.ResponseDesc = "El Email ingresado ya existe.";
                    return respuesta;
                }

                GST.Core.CasinoOnline.Client client = new GST.Core.CasinoOnline.Client();
                // Convert.ToChar needs a one-character string, and the char is cast to the enum by
                // its character code, so the configured status must be a single character.
                client.Status = (EnStatusClient)Convert.ToChar(Configure.InitialClientStatus);
                client.Name = Nombre;
                client.LastName = Paterno;
                client.LastNameMother = String.Empty;
                // Level and Ocupation are always loaded with id 1. Country of birth falls back to
                // id 12 only when the field is empty, so "0" is passed to Country.Load as is.
                client.Level = GST.Core.Security.Level.Load(1, sourceServer);
                client.DocumentType = GST.Core.Security.DocumentType.Load(Convert.ToInt16(idDocumentType), sourceServer);
                if (CountryBorn != string.Empty)
                {
                    client.CountryBorn = GST.Core.Security.Country.Load(Convert.ToInt16(CountryBorn), sourceServer);
                }
                else
                {
                    client.CountryBorn = GST.Core.Security.Country.Load(12, sourceServer);
                }
                // For example, Sex "M" becomes the char 'M' and is cast to EnClientSex by its
                // code; "" or "MF" makes Convert.ToChar throw, which ends in code 99.
                client.Sex = (EnClientSex)Convert.ToChar(Sex);
                // IdCivilStatus "0" selects id 1. An empty string passes this test, and
                // Convert.ToInt16("") then throws, giving code 99.
                if (IdCivilStatus != "0")
                {
                    client.CivilStatus = GST.Core.Security.CivilStatus.Load(Convert.ToInt16(IdCivilStatus), sourceServer);
                }
                else
                {
                    client.CivilStatus = GST.Core.Security.CivilStatus.Load(1, sourceServer);
                }
                // An empty expiration date is replaced by the current time; other text must parse
                // as a date under the server culture.
                if (DocumentExpirationDate != string.Empty)
                {
                    client.DocumentExpirationDate = Convert.ToDateTime(DocumentExpirationDate);
                }
                else
                {
                    client.DocumentExpirationDate = DateTime.Now;
                }
                client.Ocupation = GST.Core.Security.Ocupation.Load(1, sourceServer);
                client.PasswordEnc = Clave;
                // Country and state are left unset when "0" is sent, while the town below falls
                // back to id 1.
                if (CountryAddress != "0")
                {
                    client.Address.CountryAddress = GST.Core.Security.Country.Load(Convert.ToInt16(CountryAddress), sourceServer);
                }
                client.Address.AddAddress = AddAddress;
                client.Address.AddPC = AddPC;
                if (IdState != "0")
                {
                    client.Address.State = GST.Core.Security.State.Load(Convert.ToInt16(IdState), sourceServer);
                }
                if (IdTown != "0")
                {
                    client.Address.Town = GST.Core.Security.Town.Load(Convert.ToInt16(IdTown), sourceServer);
                }
                else
                {
                    client.Address.Town = GST.Core.Security.Town.Load(1, sourceServer);
                }
                client.ContactDate.CelPhone = CelPhone;
                client.ContactDate.Phone = Phone;
                client.ContactDate.WelcomeCelPhone = false;
                client.ContactDate.WelcomePhone = false;
                client.ContactDate.WelcomeEmail = false;
                client.ContactDate.WelcomeMail = false;
                client.DocumentNumber = documentNumber;
                // BirthDate has no fallback: text that Convert.ToDateTime cannot parse aborts the
                // whole registration with code 99.
                client.BirthDate = Convert.ToDateTime(BirthDay);
                client.ContactDate.Email = Email;
                client.User = GST.Core.Security.UserBasic.LoadUser(Configure.UserCreate, sourceServer);
                client.IdCasino = Convert.ToInt16(Configure.IdCasino);
                client.UserLogin = UserName;
                // Only a client created with INICIAL status gets an activation code, made by
                // GetRandom(4), and later the e-mail carrying it.
                if (client.Status == EnStatusClient.INICIAL)
                {
                    client.ActivationCode = GetRandom(4);
                }

                // Create must run before the steps below, because each of them uses the IdClient
                // it assigns.
                client.Create();

                ClientOptions opciones = new ClientOptions(client.IdClient);
                opciones.Create();

                // Each default profile is bound to the new client and stored through sourceServer;
                // an empty list adds none.
                List<ClientProfile> profiles = ClientProfile.LoadAllDefault();
                foreach (ClientProfile profile in profiles)
                {
                    profile.IdClient = client.IdClient;
                    profile.Create(sourceServer);
                }

                //Load photo for ID
                if (DocumentFront != string.Empty)
                {
                    // The image arrives as base64 and is stored with a fixed JPEG content type and
                    // file name. Text that is not valid base64 makes FromBase64String throw, and
                    // the transaction is aborted with code 99.
                    ClientDocuments document = new ClientDocuments();
                    document.IdClient = client.IdClient;
                    document.ContentType = "image/jpeg";
                    document.Description = "Documento 1";
                    document.FileName = "Doc1.jpg";
                    document.Status = EnStatusClientOLDocument.INICIAL;
                    document.UserName = Configure.UserCreate;
                    document.Photo = Convert.FromBase64String(DocumentFront);
                    document.Insert(sourceServer);
                }
                //Load photo for ID
                if (DocumentBack != string.Empty)
                {
                    // Built the same way as the front image but labelled as the second document.
                    ClientDocuments document = new ClientDocuments();
                    document.IdClient = client.IdClient;
                    document.ContentType = "image/jpeg";
                    document.Description = "Documento 2";
                    document.FileName = "Doc2.jpg";
                    document.Status = EnStatusClientOLDocument.INICIAL;
                    document.UserName = Configure.UserCreate;
                    document.Photo = Convert.FromBase64String(DocumentBack);
                    document.Insert(sourceServer);
                }
                //Register point sale
                if (PointSale != string.Empty && PointSale != "0")
                {
                    ClientPointSale.Create(Convert.ToInt32(PointSale), client.IdClient);
                }

                // After this commit, failures in the notes and e-mail below no longer change the
                // stored client or the response code.
                sourceServer.EndTransaction();
                // A note failure is swallowed: the client is already committed.
                try
                {
                    ClientNotes.Insert(client.IdClient, "Alta por Plataforma Web", Configure.UserCreate);
                    ClientNotes.Insert(client.IdClient, "Se aceptaron los terminos y condiciones por Plataforma Web", Configure.UserCreate);
                }
                catch { }

                if (client.Status == EnStatusClient.INICIAL)
                {
                    try
                    {
                        // The activation code is appended in bold HTML after the configured
                        // message and sent to the request's e-mail; a send failure is ignored, and
                        // the response still reports success.
                        string Mensaje = Configure.ActivationMessage + " <b>" + client.ActivationCode + "</b>";
                        SendMail(client.ContactDate.Email, "Código de Activación", Mensaje);
                    }
                    catch { }
                }
                // A successful response carries code 0, an empty description and the new IdClient.
                respuesta.ResponseCode = 0;
                respuesta.ResponseDesc = String.Empty;
                respuesta.IdClient = client.IdClient;
            }
            catch (Exception x)
            {
                // Any exception caught here returns code 99 with the exception message. This
                // includes conversion errors and failed loads.
                sourceServer.AbortTransaccion();
                AddErrorLog(x);
                respuesta.ResponseCode = 99;
                respuesta.ResponseDesc = "Error: " + x.Message;
            }
            return respuesta;
        }
        #endregion
    }
}
