/*
 * Updates an online casino client's profile from a JSON POST, after checking the client's
 * password, inside one database transaction. Required fields are read directly, while the three
 * base64 images are optional. The handler loads the client by user name, checks the password,
 * applies the new values, calls Update, marks the client online and then fills a ResponseLogin
 * with profile, address and balance data. Response codes are 0 for success, 1 when the client
 * cannot be loaded, 2 when the update fails and 3 for a wrong password.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Security;
using GST.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {
        
        [EnableCors(origins:"*",headers:"*",methods:"*")]
        [Route("api/LandeTix/UpdateClient")]
        [HttpPost]
        public ResponseLogin UpdateClient(JObject jsonData)
        {
            DataServer dataServer = new MsSQLServer(DataAccess.DSN);
            ResponseLogin rl = new ResponseLogin();
            dynamic data = jsonData;
            // These fields are read without guards. A missing key gives a null token, so .Value
            // throws before BeginTransaction, and there is then nothing to abort.
            string userName = data.UserName.Value;
            string password = data.Password.Value;
            string name = data.Name.Value;
            string lastName = data.LastName.Value;
            string sex = data.Sex.Value;
            string cbu = data.Cbu.Value;
            string aliasCbu = data.AliasCbu.Value;
            string photo = string.Empty;
            string documentFront = string.Empty;
            string documentBack = string.Empty;
            // A missing optional key throws inside the empty catch and leaves the value as
            // string.Empty, so the matching image assignment further down is skipped.
            try
            {
                photo = data.Photo.Value;
            }
            catch
            {
            }
            try
            {
                documentFront = data.DocumentFront.Value;
            }
            catch
            {
            }
            try
            {
                documentBack = data.DocumentBack.Value;
            }
            catch
            {
            }
            // Every early return or error below aborts this transaction; only the success path
            // calls EndTransaction.
            dataServer.BeginTransaction();
            GST.Core.Security.Client client;
            ClientOptions clientOptions;
            try
            {
                // A failure in either LoadClientUserName or the ClientOptions constructor is
                // reported as code 1, as if the client did not exist.
                client = GST.Core.CasinoOnline.Client.LoadClientUserName(data.UserName.Value, dataServer);
                clientOptions = new ClientOptions(client.IdClient);
            }
            catch (Exception)
            {
                rl.ResponseCode = 1;
                rl.ResponseDesc = "No existe el cliente";
                dataServer.AbortTransaccion();
                return rl;
            }
            // The password is checked before any field is touched, so a wrong password returns
            // code 3 with the client left unchanged.
            if (!client.PassOk(data.Password.Value))
            {
                rl.ResponseCode = 3;
                rl.ResponseDesc = "Clave Erronea";
                dataServer.AbortTransaccion();
                return rl;
            }
            // Name and LastName are overwritten with the request values as given. Only the images
            // keep their stored value when they are absent.
            client.Name = name;
            client.LastName = lastName;
            try
            {
                // Sex must be a string of exactly one character, since Convert.ToChar throws otherwise.
                client.Sex = (EnClientSex)Convert.ToChar(sex);
                client.CBU = cbu;
                client.AliasCBU = aliasCbu;
                // An empty string here means the key was missing, and the existing photo is kept.
                if (photo != string.Empty)
                {
                    // Invalid base64 or bytes that System.Drawing cannot read as an image throw here.
                    byte[] buffer = Convert.FromBase64String(photo);
                    System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(buffer);
                    client.Photo = System.Drawing.Image.FromStream(memoryStream);
                }
                if (documentFront != string.Empty)
                {
                    byte[] buffer = Convert.FromBase64String(documentFront);
                    System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(buffer);
                    client.DocumentFront = System.Drawing.Image.FromStream(memoryStream);
                }
                if (documentBack != string.Empty)
                {
                    byte[] buffer = Convert.FromBase64String(documentBack);
                    System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(buffer);
                    client.DocumentBack = System.Drawing.Image.FromStream(memoryStream);
                }
            }
            catch
            {
                // The error still ends the request, once the transaction is aborted.
                dataServer.AbortTransaccion();
                throw;
            }
            try
            {
                // Update is the only call that writes the edited client. Any exception from it
                // becomes code 2, and the transaction is aborted.
                client.Update(dataServer, null, null);
            }
            catch
            {
                rl.ResponseCode = 2;
                rl.ResponseDesc = "Error al modificar";
                dataServer.AbortTransaccion();
                return rl;
            }
            // optionsAfterUpdate is read after client.Update succeeds and only feeds CanDepositCC,
            // while clientOptions, loaded before the update, is the one marked online below.
            ClientOptions optionsAfterUpdate = new ClientOptions(client.IdClient);
            // The balance is read for the Casino_Online_Web game only, after the update.
            GST.Core.CasinoOnline.Balance clientBalance = GST.Core.CasinoOnline.Balance.Load((short)GST.Core.CasinoOnline.MvtGame.enGame.Casino_Online_Web, client.IdClient);
            // Setting Online and then calling UpdateOnLine persists the flag on the options object
            // loaded before the update.
            clientOptions.Online = true;
            clientOptions.UpdateOnLine();
            rl.ResponseCode = 0;
            rl.ResponseDesc = "Actualización exitosa.";
            rl.IdClient = client.IdClient;
            rl.BirthDate = client.BirthDate;
            rl.LastName = client.LastName;
            rl.Name = client.Name;
            rl.Sex = client.Sex.ToString();
            rl.Status = client.Status.ToString();
            rl.CreateDate = client.CreateDate;
            rl.DocumentType = client.DocumentType.IdDocumentType.ToString();
            rl.DocumentNumber = client.DocumentNumber;
            rl.UserName = client.UserLogin;
            rl.Cbu = client.CBU;
            rl.AliasCbu = client.AliasCBU;
            // The amount is formatted with the "N" specifier and the eu-ES culture, so its
            // separators and decimals follow that culture rather than the server's culture.
            rl.Balance = clientBalance.Amount.ToString("N", new System.Globalization.CultureInfo("eu-ES"));
            // The boolean is sent as the string "1" or "0".
            rl.CanDepositCC = optionsAfterUpdate.CanDepositCC ? "1" : "0";
            // The e-mail and address fields below are read through ContactDate and Address on the
            // loaded client.
            rl.Email = client.ContactDate.Email;
            rl.AddAddress = client.Address.AddAddress;
            rl.AddIdTown = client.Address.Town.IdTown;
            rl.AddTown = client.Address.Town.Name;
            rl.AddIdState = client.Address.State.IdState;
            rl.AddState = client.Address.State.Name;
            rl.AddIdCountry = client.Address.CountryAddress.IdCountry;
            rl.AddCountry = client.Address.CountryAddress.Name;
            rl.AddCP = client.Address.AddPC;
            // The transaction is committed only here, after the whole response has been filled.
            dataServer.EndTransaction();
            return rl;
        }
    }
}
