/*
 * Charges a card payment through Mercado Pago's payment API for a client named in the posted JSON,
 * and records the outcome in the online-game ledger. It also exposes the configured terms and
 * limit values. MPCallbackAsync reads the card token and payment fields, resolves the client by ID
 * and then by user name, and sends a PaymentCreateRequest in binary mode. Based on the reported
 * status, it writes a DepositOL movement, and it changes the balance only when the payment is
 * approved. All database work runs in one DataServer transaction that every exit path either ends
 * or aborts, and every outcome is reported through ResponseMP codes.
 */
using System.Net.Http;
using System.Web.Http;
using System.Threading.Tasks;
using GST.Core.FWK.DataAccess;
using GST.Core.AccessControl;
using System;
using GST.Core.Security;
using GST.Core;
using GST.Core.CasinoOnline;
using MercadoPago.Config;
using MercadoPago.Client.Payment;
using MercadoPago.Resource.Payment;
using Newtonsoft.Json.Linq;
using GST.Core.Teller;
using System.Linq;
using System.Web;

using System.Security.Cryptography;
using System.Web.Http.Cors;
using MercadoPago.Client;
using System.Globalization;
using Newtonsoft.Json;
using Client = GST.Core.Security.Client;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {

        /// <summary>
        /// URL Callback Balance Refresh from MP
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/MPCallback")]
        [HttpPost()]
        public async Task<ResponseMP> MPCallbackAsync(JObject jsonData)
        {
            Client oClient = new Client();
            Balance oBalance;
            MvtGame oMvtGame;
            string idclient = string.Empty;
            string email = string.Empty; 
            #region ParamsMP

            // These five fields are required and must be JSON strings. A missing key, or a number
            // where a string is expected, throws here, before the try block, so the exception
            // leaves the method instead of becoming a ResponseMP code.
            string token = ((dynamic)jsonData).token.Value;
            string issuer_id = ((dynamic)jsonData).issuer_id.Value;
            string installments = ((dynamic)jsonData).installments.Value;
            string payment_method = ((dynamic)jsonData).payment_method_id.Value;
            String Amount = ((dynamic)jsonData).Amount.Value;


            // IDClient and username are optional. A missing key throws inside the dynamic access,
            // and the empty catch keeps the empty-string default.
            try
            {
                idclient = ((dynamic)jsonData).IDClient.Value;
            }
            catch  
            {  }

            try
            {
                email = ((dynamic)jsonData).username.Value;
            }
            catch  
            {}

            #endregion

            ResponseMP response = new ResponseMP();

            DataServer oDataServer = new MsSQLServer(DataAccess.DSN);
            oDataServer.BeginTransaction();
            try
            {
                // When both are sent, the user-name lookup runs second and its client replaces the
                // one loaded by ID. When neither is sent, oClient stays the freshly constructed
                // Client and the email check below decides the outcome.
                if (idclient != string.Empty)
                {
                    try
                    {
                        oClient = Client.LoadClientByID(Convert.ToInt32(idclient), oDataServer);
                    }
                    catch (Exception)
                    {
                        oDataServer.AbortTransaccion();
                        response.ResponseCode = 1;
                        response.ResponseDesc = "No existe el Cliente";
                        return response;
                    }
                }

                if (email != string.Empty)
                {
                    try
                    {
                        oClient = Client.LoadClientUserName(email, oDataServer);
                    }
                    catch (Exception)
                    {
                        oDataServer.AbortTransaccion();
                        response.ResponseCode = 1;
                        response.ResponseDesc = "No existe el Cliente";
                        return response;
                    }
                }
                // Code 2 is shared with the non-approved payment outcome further down; only
                // ResponseDesc tells the two apart.
                if (oClient.ContactDate.Email == string.Empty)
                {
                    oDataServer.AbortTransaccion();
                    response.ResponseCode = 2;
                    response.ResponseDesc = "Email erroneo";
                    return response;
                }

                string accessToken = Configure.MPToken;
                var requestOptions = new RequestOptions();
                try
                {
                    requestOptions.AccessToken = accessToken;
                }
                catch 
                {
                }
                // The PaymentClient below is created without options, so this static
                // MercadoPagoConfig.AccessToken supplies its credentials. The setting is
                // process-wide and shared with every other Mercado Pago call.
                MercadoPagoConfig.AccessToken = accessToken;

                // Amount is parsed with the eu-ES culture, whose decimal separator is a comma, so
                // "150,50" becomes 150.50; the same parse is repeated wherever the amount is
                // stored. BinaryMode true asks for an immediate approved or rejected result rather
                // than a pending one.
                var request = new PaymentCreateRequest
                { 
                    TransactionAmount = Convert.ToDecimal(Amount, new CultureInfo("eu-ES")),
                    Token = token,
                    Description = Configure.MPDescription,
                    Installments = Convert.ToInt32(installments), 
                    PaymentMethodId = payment_method,
                    IssuerId = issuer_id,
                    NotificationUrl = Configure.MPCallBack,
                    StatementDescriptor = Configure.MPStatementDescriptor,
                    ExternalReference = Configure.MPExternalReference,
                    BinaryMode = true,
                    Payer = new PaymentPayerRequest {
                        Email = oClient.ContactDate.Email,
                        FirstName = oClient.Name,
                        LastName = oClient.LastName
                    }
                };
                Payment payment = new Payment();
                try
                {
                    var client = new PaymentClient();
                    // A failed call aborts the transaction and returns code 1 with the exception
                    // text, before any ledger row is written.
                    payment = await client.CreateAsync(request);
                }
                catch (Exception ex)
                {
                    oDataServer.AbortTransaccion();
                    response.ResponseCode = 1;
                    response.ResponseDesc = "Error en pago " + ex.ToString();
                    return response;
                }

                // A null status skips both branches and falls through to the code 4 response.
                if (payment.Status != null)
                {
                    if (payment.Status == "approved")
                    {

                        // The current balance is captured into oMvtGame.Balance before
                        // oBalance.Amount is overwritten with the deposit, so this order of
                        // assignments matters. The Mercado Pago payment ID is kept as
                        // ProviderSessionId.
                        oBalance = Balance.Load((short)MvtGame.enGame.Casino_Online_Web, oClient.IdClient, oDataServer);

                        oMvtGame = new MvtGame();
                        oMvtGame.Balance = oBalance.Amount;
                        oMvtGame.Amount = Convert.ToDecimal(Amount, new CultureInfo("eu-ES"));
                        oMvtGame.IdClient = oClient.IdClient;
                        oMvtGame.IdCasino = oClient.IdCasino; 
                        oMvtGame.CasinoID = string.Empty;
                        oMvtGame.IdOperation = (short)TypeOperation.enOperation.DepositOL;
                        oMvtGame.IdSession = 0;
                        oMvtGame.ProviderGameplayId = string.Empty;
                        oMvtGame.ProviderSessionId = payment.Id.Value.ToString();
                        oMvtGame.ProviderTransaccionId = string.Empty;
                        oMvtGame.IdMachine = null;
                        oMvtGame.oMvtGameAccount = new MvtGameAccount();
                        oMvtGame.oMvtGameAccount.Provider = "MP";
                        // Balanced marks an approved deposit; every other status is stored as
                        // Error below.
                        oMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Balanced;

                        // Balance.Update receives the deposit amount itself, not a computed total.
                        // The movement row is then created, and both are committed together.
                        oBalance.Amount = Convert.ToDecimal(Amount, new CultureInfo("eu-ES"));
                        oBalance.TSMvt = System.DateTime.Now;
                        oBalance.Update(oDataServer);
                        oMvtGame.Create(oDataServer);
                        oDataServer.EndTransaction();

                        response.ResponseCode = 0;
                        response.ResponseDesc = "PAGO OK! " + payment.StatusDetail;
                        return response;
                    }
                    else
                    {

                        // Any status other than approved, such as rejected, still records a
                        // DepositOL movement for the payment ID, flagged Error, but leaves the
                        // balance row untouched.
                        oBalance = Balance.Load((short)MvtGame.enGame.Casino_Online_Web, oClient.IdClient, oDataServer);

                        oMvtGame = new MvtGame();
                        oMvtGame.Balance = oBalance.Amount;
                        oMvtGame.Amount = Convert.ToDecimal(Amount, new CultureInfo("eu-ES"));
                        oMvtGame.IdClient = oClient.IdClient;
                        oMvtGame.IdCasino = oClient.IdCasino;
                        oMvtGame.CasinoID = string.Empty;
                        oMvtGame.IdOperation = (short)TypeOperation.enOperation.DepositOL;
                        oMvtGame.IdSession = 0;
                        oMvtGame.ProviderGameplayId = string.Empty;
                        oMvtGame.ProviderSessionId = payment.Id.Value.ToString();
                        oMvtGame.ProviderTransaccionId = string.Empty;
                        oMvtGame.oMvtGameAccount = new MvtGameAccount();
                        oMvtGame.oMvtGameAccount.Provider = "MP";
                        oMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Error;
                        oMvtGame.Create(oDataServer);
                        oDataServer.EndTransaction();

                        response.ResponseCode = 2;
                        response.ResponseDesc = "PAGO ???! " + payment.StatusDetail;
                        return response;

                    }
                }

                oDataServer.AbortTransaccion();
                response.ResponseCode = 4;
                response.ResponseDesc = "ERROR";
                return response;
            }
            catch (Exception Ex)
            {
                // Any other failure, including a malformed Amount or installments value, aborts
                // the transaction and returns code 1 with the exception text.
                oDataServer.AbortTransaccion();
                response.ResponseCode = 1;
                response.ResponseDesc = "Error en pago " + Ex.ToString();
                return response;
            }


        }

        /// <summary>
        /// Returns the terms and limit parameters
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetParams")]
        [HttpPost()]
        public JObject GetParams(JObject jsonData)
        {

            // The posted body is ignored; the reply is always an object with exactly two
            // properties, Terms and Limit, taken from Configure.
            JObject jsonObj = new JObject();
            jsonObj.Add(new JProperty("Terms", Configure.Terms)); 
            jsonObj.Add(new JProperty("Limit", Configure.Limit));

            return jsonObj;
        }
    
     }

}
