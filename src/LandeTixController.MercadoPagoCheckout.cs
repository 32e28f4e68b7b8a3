/*
 * Starts Mercado Pago Checkout Pro deposits for casino clients and processes the notifications
 * that report their outcome. MercadoPagoPay and MercadoPagoPayNew validate the request, the bonus
 * and any outstanding debt, then create a pending MvtGame movement. Next they build a preference
 * whose external reference is that movement number and whose notification URL carries the client
 * ID, movement number and optional bonus code. MercadoPagoNotificationPay later resolves the
 * merchant order, checks it against that movement number and totals its payments. It then credits
 * the balance and assigns a bonus, reverses the credit on refund, or cancels the movement on
 * rejection, using one transaction per outcome. The movement account's Obs field gathers a JSON
 * trail across these steps, and its Active or Cancel status keeps repeated notifications from
 * being applied twice.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using CasinoOL.Helpers;
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.Security;
using GST.Library.Utility.ExtensionMethods;
using GST.Core.Security.Exceptions;
using GST.Core.FWK.DataAccess;
using GST.Library.Utility.Encryption;
using System.Data.SqlClient;
using System.IO;
using GST.Library.Exceptions;
using MercadoPago.Config;
using MercadoPago.Client.Preference;
using MercadoPago.Client.Common;
using Newtonsoft.Json.Linq;
using System.Collections;
using Newtonsoft.Json;
using GST.Core.Teller;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Reflection.Emit;
using Newtonsoft.Json.Serialization;
using System.Net.Http.Headers;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    { 
        /// <summary>
        /// Each read creates a new MsSQLServer on the same DSN, so two uses of this property never
        /// share a connection or transaction.
        /// </summary>
        private DataServer LandeTixDataAccess => new MsSQLServer(DataAccess.DSN);
        #region Mercado Pago

        /// <summary>
        /// Sends a preference for an existing movement and returns its ID and checkout URLs. On
        /// success it records the request and preference ID in the movement account's Obs. On
        /// failure it writes the error message there instead and rethrows.
        /// </summary>
        private async Task<MercadoPagoResponse> MercadoPagoCreatePreference (GST.Core.Security.Client oClient, MvtGame oMvtGame, string bonusCode, decimal amount, DataServer oDataServer) {
            var oMercadoPagoResponse = new MercadoPagoResponse();
            string jsonTransac;

            try {
                 // This sets the SDK's static token, which every Mercado Pago client in the
                 // process reads; MercadoPagoCreatePreferenceNew overwrites it with a different
                 // token.
                 MercadoPagoConfig.AccessToken = Configure.MPCheckoutproAccessToken;

                //Tiempo de validez en minutos de la Perefeence
                int validityInMinutes = 10;

                // ExternalReference is the movement number, which the notification handler
                // compares with the number in its route before acting. For client 42, movement
                // 1001 and bonus code ABC, the notification URL becomes
                // base/api/LandeTix/MercadoPagoNotificationPay/42/1001?source_news=ipn&bonuscode=ABC;
                // without a bonus code, the last parameter is left off. The preference expires ten
                // minutes after it is built.
                var request = new PreferenceRequest
                {
                    ExternalReference = oMvtGame.NoMvtGame.ToString(), //ID de trasnacción
                    Items = new List<PreferenceItemRequest>
                    {
                        new PreferenceItemRequest
                        {
                            // One unit priced at the deposit amount makes the preference total
                            // equal the deposit, in ARS.
                            Title = "Depósito en cuenta",
                            Description = "Depósito en cuenta usuario para " + Configure.MPCheckoutproName,
                            Quantity = 1,
                            CurrencyId = "ARS",
                            UnitPrice = amount,
                        }
                    },  
                    BackUrls = new PreferenceBackUrlsRequest
                    {
                        Success = Configure.MPCheckoutproBackUrlBase + "/paymentsCC/?result=success", //Url de GProd
                        Failure = Configure.MPCheckoutproBackUrlBase + "/paymentsCC/?result=failure", //Url de GProd
                        Pending = Configure.MPCheckoutproBackUrlBase + "/paymentsCC/?result=pending" //Url de GProd
                    },
                    BinaryMode = false, //Especifíca si el pago se aprueba inmediatemente o puede quedar pendiente
                    AutoReturn = "approved",
                    NotificationUrl = string.Format("{0}/api/LandeTix/MercadoPagoNotificationPay/{1}/{2}?source_news=ipn{3}", Configure.MPCheckoutproNotificationUrlBase, oClient.IdClient, oMvtGame.NoMvtGame, string.IsNullOrEmpty(bonusCode) ? "" : "&bonuscode=" + bonusCode), //Url de GProd 
                    StatementDescriptor = "Depósito " + Configure.MPCheckoutproName,
                    Purpose = "wallet_purchase", //Solo pagos logueados
                    Payer = new PreferencePayerRequest
                    {
                        Email = oClient.ContactDate.Email,
                        Name = oClient.Name,
                        Surname = oClient.LastName,
                        Identification = new IdentificationRequest
                        {
                            Number = oClient.DocumentNumber,
                            Type = oClient.DocumentType.ShortName
                        }
                    },
                    Expires = true,
                    ExpirationDateTo = DateTime.Now.AddMinutes(validityInMinutes),
                };

                var client = new PreferenceClient();

                // With movement 1001 and amount 150.5, this gives
                // {"Request":{"NoMvtGame":1001,"Amount":150.5}}; the invariant culture keeps a dot
                // as the decimal separator. After the call, ,{"PreferenceId":"..."} is appended,
                // leaving two comma-joined objects. The notification handler later wraps them in
                // brackets to form a JSON array.
                jsonTransac = "{\"Request\":{\"NoMvtGame\":" + oMvtGame.NoMvtGame.ToString() + ",\"Amount\":" + amount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}}";

                Logger.AddMP("MercadoPagoCreatePreference Request:" + JsonConvert.SerializeObject(request).ToString());
                // If CreateAsync throws, nothing below runs, and the catch replaces Obs with the
                // error.
                var preference = await client.CreateAsync(request);
                oMercadoPagoResponse.PreferenceId = preference.Id;
                oMercadoPagoResponse.Url = preference.InitPoint;
                oMercadoPagoResponse.UrlSandbox = preference.SandboxInitPoint; 

                jsonTransac += ",{\"PreferenceId\":\"" + preference.Id + "\"}";
                Logger.AddMP("MercadoPagoCreatePreference Response:" + JsonConvert.SerializeObject(preference).ToString());
                
                //Se actualiza el campo de Observaciones
                oMvtGame.oMvtGameAccount.Obs = jsonTransac;
                // The update goes through the caller's DataServer, which for both pay endpoints is
                // LandeTixHelpers.ClientDataAccess, not the connection the movement was created
                // with.
                oMvtGame.oMvtGameAccount.Update(oDataServer);
            }
            catch (Exception ex) {
                // The message is JSON-encoded so that quotes inside it still leave a valid value,
                // for example {"Error":"Timeout"}.
                jsonTransac = "{\"Error\":" + JsonConvert.SerializeObject(ex.Message) + "}";
                //Se actualiza el campo de Observaciones
                oMvtGame.oMvtGameAccount.Obs = jsonTransac;
                oMvtGame.oMvtGameAccount.Update(oDataServer);
                Logger.AddMP("MercadoPagoCreatePreference:" + ex.Message);
                throw ex;
            }

            return oMercadoPagoResponse;
        }

        //https://www.mercadopago.com.ar/developers/es/reference/preferences/_checkout_preferences/post

        [Route("api/LandeTix/MercadoPagoPay")]
        [HttpPost]
        [EnableCors("*", "*", "*")]
        public async Task<ResponseMPHelper> MercadoPagoPay (JObject jsonData) {
            // NoAuxMvtGame stays 0 until the movement is created. A validation failure therefore
            // reports 0 to GetExceptionResult, while a later failure reports the created number.
            int NoAuxMvtGame = 0;

            try {
                #region Validaciones
                //La cuenta del usuario existe?
                LandeTixHelpers.CheckAccountExist(ref jsonData);

                //Se obtiene el monto del depósito
                decimal amount = LandeTixHelpers.GetPayAmount(ref jsonData);

                //Se obtienen los datos del cliente
                string clientID = jsonData["Data"]["ClientID"].ToString();
                // The client ID must pass Security.TransfDataIsValid before it is parsed as a long
                // and loaded.
                if (!Security.TransfDataIsValid(LandeTixHelpers.ClientDataAccess, clientID))
                    throw new BussinessException(MessageId.Other, "ClientID invalid");

                //Se obtiene el cliente
                GST.Core.Security.Client oClient = LandeTixHelpers.GetClientByID(long.Parse(clientID));

                //Se obtiene el bonus solicitado
                Bonus oBonusRequest = null;
                string bonusCode = string.Empty;
                // No return value is used; the bonus ID is read from Security.TransfDataValue just
                // below. An empty value, or a number of zero or less, means no bonus was
                // requested. A non-numeric value makes int.Parse throw, and the outer catch turns
                // that into an error result.
                jsonData.TryGetSValue(15, "BonusID");
                if (!String.IsNullOrEmpty(Security.TransfDataValue)) {
                    int idBonus = int.Parse(Security.TransfDataValue);
                    if (idBonus > 0) {
                        oBonusRequest = Bonus.Load(idBonus, false);

                        if (oBonusRequest == null)
                            throw new BussinessException(MessageId.ASCO_Bonus_NotExist);

                        bonusCode = oBonusRequest.BonusCode;

                        // When the bonus can't be activated for this client and amount, the reason
                        // is narrowed in order: age first, then gender, and otherwise the amount
                        // is below the bonus minimum.
                        if (!oBonusRequest.CheckBonusForActivar(LandeTixHelpers.ClientDataAccessRead, oClient.IdClient, amount)) {
                            if (!oBonusRequest.CheckTargetsAge(oClient.BirthDate))
                                throw new BussinessException(MessageId.BonusNotApplicateInYourAge);

                            if (!oBonusRequest.CheckTargetsSex(oClient.Gender))
                                throw new BussinessException(MessageId.BonusNotApplicateInYourGender);

                            throw new BussinessException(MessageId.BonusNotHaveTheMinimumAmountPaymentToActivate);
                        }
                    }
                }

                //Se valida que no haya charges impagos: pendientes o vencidos
                decimal debtAmount = 0;
                // A client with unpaid charges may still deposit only when the amount reaches
                // MPCheckoutproPayChicoPermit and the debt does not exceed
                // MPCheckoutproPayChicoLimit. With a permit of 1000 and a limit of 5000: a 3000
                // debt with a 500 deposit is refused as in default, while the same debt with a
                // 2000 deposit passes. A 6000 debt is refused as over the limit for any deposit of
                // 1000 or more.
                bool hasChargesNoPay = GST.Core.CasinoOnline.Client.HasChargesNoPay(oClient.IdClient, out debtAmount);

                //Si está en mora esta habilitado Paymentmercadopago y es un Pago Chico
                if (hasChargesNoPay) {
                    //Si es Pago Chico 
                    if (amount < Configure.MPCheckoutproPayChicoPermit)
                        throw new BussinessException(MessageId.ClientInDefault, debtAmount.ToString("C"));
                    //Si el descubierto es mayor al cupo de Pago Chico
                    if (debtAmount > Configure.MPCheckoutproPayChicoLimit)
                        throw new BussinessException(MessageId.ClientInDefaultLimitReached);
                }

                //Se obtiene la forma de Pago
                LandeTixHelpers.GetPaymentID(ref jsonData, out oClient.PaymentTypeInCharge);


                #endregion

                MvtGame mvtGameNew;
                // The pending movement is created first so that its number can serve as the
                // preference's external reference and as part of the notification URL. It is
                // written through a fresh LandeTixDataAccess connection.
                NoAuxMvtGame = MvtGame.CreateToCTP(oClient.IdClient, -1, amount, jsonData.ToNValue("Data", "Email"), "", string.Empty, out mvtGameNew, this.LandeTixDataAccess);

                // If the preference fails, the movement already exists with the error in its Obs,
                // and the exception reaches the catch below.
                var oMercadoPagoResponse = await MercadoPagoCreatePreference(oClient, mvtGameNew, bonusCode, amount, LandeTixHelpers.ClientDataAccess);

                LandeTixHelpers.UpdateDevice(ref jsonData, mvtGameNew);

                // The ExternalReference returned to the caller is the same movement number that
                // was sent to Mercado Pago.
                return new ResponseMPHelper { NoAuxMVT = NoAuxMvtGame, LandeTixID = oClient.LandeTixID, UrlPreference = oMercadoPagoResponse.Url, UrlSandboxPreference = oMercadoPagoResponse.UrlSandbox, ExternalReference = mvtGameNew.NoMvtGame.ToString(), IdClient = (int) oClient.IdClient, PreferenceId = oMercadoPagoResponse.PreferenceId, YieldGTD = 41211, YieldAliasPayPal = Configure.MPCheckoutproName + "@alias.example" };
            }
            catch (Exception e) {
                // Every exception, from validation or otherwise, becomes a ResponseMPHelper built
                // by GetExceptionResult rather than an HTTP error.
                return LandeTixHelpers.GetExceptionResult(e, NoAuxMvtGame);
            }
        }

        /// <summary>
        /// Identical to MercadoPagoCreatePreference except for three things: the access token, back
        /// URLs under /dashboard/deposit/ on MPCheckoutproBackUrlBaseNew, and the
        /// MercadoPagoNotificationPayNew route. The log labels are the same, so entries from both
        /// builders look alike.
        /// </summary>
        private async Task<MercadoPagoResponse> MercadoPagoCreatePreferenceNew(GST.Core.Security.Client oClient, MvtGame oMvtGame, string bonusCode, decimal amount, DataServer oDataServer) {
            var oMercadoPagoResponse = new MercadoPagoResponse();
            string jsonTransac;

            try {
                // Setting the static token here also changes it for any concurrent call that reads
                // MercadoPagoConfig.AccessToken.
                MercadoPagoConfig.AccessToken = Configure.MPCheckoutproAccessTokenNew;

                //Tiempo de validez en minutos de la Perefeence
                int validityInMinutes = 10;

                var request = new PreferenceRequest
                {
                    ExternalReference = oMvtGame.NoMvtGame.ToString(), //ID de trasnacción
                    Items = new List<PreferenceItemRequest>
                    {
                        new PreferenceItemRequest
                        {
                            Title = "Depósito en cuenta",
                            Description = "Depósito en cuenta usuario para " + Configure.MPCheckoutproName,
                            Quantity = 1,
                            CurrencyId = "ARS",
                            UnitPrice = amount,
                        }
                    },  
                    BackUrls = new PreferenceBackUrlsRequest
                    {
                        Success = Configure.MPCheckoutproBackUrlBaseNew + "/dashboard/deposit/?result=success", //Url de GProd
                        Failure = Configure.MPCheckoutproBackUrlBaseNew + "/dashboard/deposit/?result=failure", //Url de GProd
                        Pending = Configure.MPCheckoutproBackUrlBaseNew + "/dashboard/deposit/?result=pending" //Url de GProd
                    },
                    BinaryMode = false, //Especifíca si el pago se aprueba inmediatemente o puede quedar pendiente
                    AutoReturn = "approved",
                    NotificationUrl = string.Format("{0}/api/LandeTix/MercadoPagoNotificationPayNew/{1}/{2}?source_news=ipn{3}", Configure.MPCheckoutproNotificationUrlBase, oClient.IdClient, oMvtGame.NoMvtGame, string.IsNullOrEmpty(bonusCode) ? "" : "&bonuscode=" + bonusCode), //Url de GProd 
                    StatementDescriptor = "Depósito " + Configure.MPCheckoutproName,
                    Purpose = "wallet_purchase", //Solo pagos logueados
                    Payer = new PreferencePayerRequest
                    {
                        Email = oClient.ContactDate.Email,
                        Name = oClient.Name,
                        Surname = oClient.LastName,
                        Identification = new IdentificationRequest
                        {
                            Number = oClient.DocumentNumber,
                            Type = oClient.DocumentType.ShortName
                        }
                    },
                    Expires = true,
                    ExpirationDateTo = DateTime.Now.AddMinutes(validityInMinutes),
                };

                var client = new PreferenceClient();

                // Obs takes the same two-object shape as in MercadoPagoCreatePreference.
                jsonTransac = "{\"Request\":{\"NoMvtGame\":" + oMvtGame.NoMvtGame.ToString() + ",\"Amount\":" + amount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}}";

                Logger.AddMP("MercadoPagoCreatePreference Request:" + JsonConvert.SerializeObject(request).ToString());
                var preference = await client.CreateAsync(request);
                oMercadoPagoResponse.PreferenceId = preference.Id;
                oMercadoPagoResponse.Url = preference.InitPoint;
                oMercadoPagoResponse.UrlSandbox = preference.SandboxInitPoint; 

                jsonTransac += ",{\"PreferenceId\":\"" + preference.Id + "\"}";
                Logger.AddMP("MercadoPagoCreatePreference Response:" + JsonConvert.SerializeObject(preference).ToString());
                
                //Se actualiza el campo de Observaciones
                oMvtGame.oMvtGameAccount.Obs = jsonTransac;
                oMvtGame.oMvtGameAccount.Update(oDataServer);
            }
            catch (Exception ex) {
                jsonTransac = "{\"Error\":" + JsonConvert.SerializeObject(ex.Message) + "}";
                //Se actualiza el campo de Observaciones
                oMvtGame.oMvtGameAccount.Obs = jsonTransac;
                oMvtGame.oMvtGameAccount.Update(oDataServer);
                Logger.AddMP("MercadoPagoCreatePreference:" + ex.Message);
                throw ex;
            }

            return oMercadoPagoResponse;
        }

        //https://www.mercadopago.com.ar/developers/es/reference/preferences/_checkout_preferences/post

        [Route("api/LandeTix/MercadoPagoPayNew")]
        [HttpPost]
        [EnableCors("*", "*", "*")]
        public async Task<ResponseMPHelper> MercadoPagoPayNew(JObject jsonData) {
            // Validation here repeats MercadoPagoPay step for step; only the preference builder
            // called below differs.
            int NoAuxMvtGame = 0;

            try {
                #region Validaciones
                //La cuenta del usuario existe?
                LandeTixHelpers.CheckAccountExist(ref jsonData);

                //Se obtiene el monto del depósito
                decimal amount = LandeTixHelpers.GetPayAmount(ref jsonData);

                //Se obtienen los datos del cliente
                string clientID = jsonData["Data"]["ClientID"].ToString();
                if (!Security.TransfDataIsValid(LandeTixHelpers.ClientDataAccess, clientID))
                    throw new BussinessException(MessageId.Other, "ClientID invalid");

                //Se obtiene el cliente
                GST.Core.Security.Client oClient = LandeTixHelpers.GetClientByID(long.Parse(clientID));

                //Se obtiene el bonus solicitado
                Bonus oBonusRequest = null;
                string bonusCode = string.Empty;
                jsonData.TryGetSValue(15, "BonusID");
                if (!String.IsNullOrEmpty(Security.TransfDataValue)) {
                    int idBonus = int.Parse(Security.TransfDataValue);
                    if (idBonus > 0) {
                        oBonusRequest = Bonus.Load(idBonus, false);

                        if (oBonusRequest == null)
                            throw new BussinessException(MessageId.ASCO_Bonus_NotExist);

                        bonusCode = oBonusRequest.BonusCode;

                        if (!oBonusRequest.CheckBonusForActivar(LandeTixHelpers.ClientDataAccessRead, oClient.IdClient, amount)) {
                            if (!oBonusRequest.CheckTargetsAge(oClient.BirthDate))
                                throw new BussinessException(MessageId.BonusNotApplicateInYourAge);

                            if (!oBonusRequest.CheckTargetsSex(oClient.Gender))
                                throw new BussinessException(MessageId.BonusNotApplicateInYourGender);

                            throw new BussinessException(MessageId.BonusNotHaveTheMinimumAmountPaymentToActivate);
                        }
                    }
                }

                //Se valida que no haya charges impagos: pendientes o vencidos
                decimal debtAmount = 0;
                bool hasChargesNoPay = GST.Core.CasinoOnline.Client.HasChargesNoPay(oClient.IdClient, out debtAmount);

                //Si está en mora esta habilitado Paymentmercadopago y es un Pago Chico
                if (hasChargesNoPay) {
                    //Si es Pago Chico 
                    if (amount < Configure.MPCheckoutproPayChicoPermit)
                        throw new BussinessException(MessageId.ClientInDefault, debtAmount.ToString("C"));
                    //Si el descubierto es mayor al cupo de Pago Chico
                    if (debtAmount > Configure.MPCheckoutproPayChicoLimit)
                        throw new BussinessException(MessageId.ClientInDefaultLimitReached);
                }

                //Se obtiene la forma de Pago
                LandeTixHelpers.GetPaymentID(ref jsonData, out oClient.PaymentTypeInCharge);


                #endregion

                MvtGame mvtGameNew;
                NoAuxMvtGame = MvtGame.CreateToCTP(oClient.IdClient, -1, amount, jsonData.ToNValue("Data", "Email"), "", string.Empty, out mvtGameNew, this.LandeTixDataAccess);

                // This preference sends its notifications to the MercadoPagoNotificationPayNew
                // route instead of MercadoPagoNotificationPay.
                var oMercadoPagoResponse = await MercadoPagoCreatePreferenceNew(oClient, mvtGameNew, bonusCode, amount, LandeTixHelpers.ClientDataAccess);

                LandeTixHelpers.UpdateDevice(ref jsonData, mvtGameNew);

                return new ResponseMPHelper { NoAuxMVT = NoAuxMvtGame, LandeTixID = oClient.LandeTixID, UrlPreference = oMercadoPagoResponse.Url, UrlSandboxPreference = oMercadoPagoResponse.UrlSandbox, ExternalReference = mvtGameNew.NoMvtGame.ToString(), IdClient = (int) oClient.IdClient, PreferenceId = oMercadoPagoResponse.PreferenceId, YieldGTD = 41211, YieldAliasPayPal = Configure.MPCheckoutproName + "@alias.example" };
            }
            catch (Exception e) {
                return LandeTixHelpers.GetExceptionResult(e, NoAuxMvtGame);
            }
        }

        /// <summary>
        /// Receives Mercado Pago IPN calls for a movement created by MercadoPagoPay. The route
        /// supplies the client ID and movement number that were embedded in the preference's
        /// notification URL, while topic, id and bonuscode arrive in the query string. The method
        /// returns nothing, so every early return is an empty success reply.
        /// </summary>
        [Route("api/LandeTix/MercadoPagoNotificationPay/{IdClientParam}/{NoMvtGameParam}")]
        [HttpPost]
        public void MercadoPagoNotificationPay (string IdClientParam, string NoMvtGameParam, JObject jsonData) {
            // The whole handler runs inside lock(lockObject), so any other code locking the same
            // object waits until this notification has been processed.
            lock (lockObject) {
                // Non-numeric route values make Convert throw before any other work is done.
                long IdClient = Convert.ToInt64(IdClientParam);
                int NoMvtGame = Convert.ToInt32(NoMvtGameParam);

                IEnumerable<KeyValuePair<string, string>> queryString = Request.GetQueryNameValuePairs();

                #region Captura de Parámetros
                string topicParam = null;
                long idParam = 0;
                string bonusCode = string.Empty;
                // Keys other than topic, id and bonuscode, such as source_news, are ignored, and
                // an empty id leaves idParam at 0.
                foreach (var kvp in queryString) {
                    //Toma el tópico que informa la notificación (Off: payment, Ok: merchant_order, Pay: no-feed)
                    if (kvp.Key == "topic") {
                        topicParam = kvp.Value;
                    //Toma el id del pago de la notificación Off o el de la operación de la nofificación Ok
                    } else if (kvp.Key == "id") {
                        if (kvp.Value != string.Empty)
                            idParam = Convert.ToInt64(kvp.Value);
                    }
                    else if (kvp.Key == "bonuscode") {
                        bonusCode = kvp.Value;
                    }
                }

                // Without both a topic and a nonzero id there is nothing to look up, and the call
                // is acknowledged with no change.
                if (topicParam == null || idParam == 0)
                    return;

                string accessToken = Configure.MPCheckoutproAccessToken;
                var requestOptions = new MercadoPago.Client.RequestOptions();
                try {
                    requestOptions.AccessToken = accessToken;
                }
                catch {
                }
                #endregion
                
                // The static token selects the account used for both the payment lookup and the
                // merchant-order lookup.
                MercadoPagoConfig.AccessToken = accessToken;
                var client = new MercadoPago.Client.MerchantOrder.MerchantOrderClient();
                MercadoPago.Resource.MerchantOrder.MerchantOrder merchantOrder = null;

                try {
                    // Both recognised topics end at the same merchant order: a payment
                    // notification goes through the payment's order ID, and a merchant_order
                    // notification uses the id directly. Any other topic returns without action,
                    // and lookup errors are logged and rethrown.
                    switch(topicParam) {
                        case "payment":
                            // Obtener la información del pago a través de la API de MercadoPago
                            var clientPA = new MercadoPago.Client.Payment.PaymentClient();
                            var paymentCurrent = clientPA.Get(idParam);

                            //Si el payment.order.id == null (ej: id=1320125243), devuelve Error
                            merchantOrder = client.Get(paymentCurrent.Order.Id.Value);
                            break;
                        case "merchant_order":
                            // Obtener la información del pago a través de la API de MercadoPago
                            merchantOrder = client.Get(idParam);
                            break;
                        default: 
                            return;
                    }
                } catch (Exception e) {
                    Logger.AddMP("MercadoPagoNotificationPay Error:" + e.Message);
                    throw (e);
                }

                //La orden debe corresponder al Nro. Mov. de la notificación
                if (merchantOrder == null || merchantOrder.ExternalReference != NoMvtGame.ToString()) {
                    Logger.AddMP("MercadoPagoNotificationPay ExternalReference no corresponde al Nro. Mov.: " + NoMvtGame);
                    return;
                }

                #region Captura de parámetros de resultado de Pago 
                decimal totalPay = 0;
                bool isApproved = false;
                bool isRejected = false;
                bool isRefunded = false;
                var paymentIdsApproved = new List<string>();
                var paymentIdsRefunded = new List<string>();
                var paymentIdsRejected = new List<string>();

                // Payments are grouped by status. Approved amounts are summed and their IDs kept,
                // with a null amount adding zero. Rejected or cancelled payments, and refunded or
                // charged_back payments, only set a flag and collect their IDs.
                foreach (var payment in merchantOrder.Payments)
                {
                    if (payment.Status == "approved")
                    {
                        totalPay += payment.TransactionAmount ?? decimal.Zero;

                        if (payment.Id != null)
                            paymentIdsApproved.Add(payment.Id.ToString());
                    }

                    if (payment.Status == "rejected" || payment.Status == "cancelled")
                    { 
                        isRejected = true;

                        if (payment.Id != null)
                            paymentIdsRejected.Add(payment.Id.ToString());
                    }

                    if (payment.Status == "refunded" || payment.Status == "charged_back")
                    {
                        isRefunded = true;

                        if (payment.Id != null)
                            paymentIdsRefunded.Add(payment.Id.ToString());
                    }
                }

                //Aproved full
                if (totalPay >= merchantOrder.TotalAmount)
                    isApproved = true;

                // An order with only pending or in-process payments returns here without opening a
                // transaction.
                if (totalPay == decimal.Zero && !isRejected && !isRefunded)
                    return;
                #endregion

                DataServer oDataServer = new MsSQLServer(DataAccess.DSN);
                GST.Core.Security.Client oClient = new GST.Core.Security.Client();

                #region Get Client
                // Only ClientNotExistException is caught, and it ends the call quietly; any other
                // load error propagates.
                try
                {
                    oClient = GST.Core.Security.Client.LoadClientByID(IdClient, oDataServer);
                }
                catch (GST.Core.Security.Exceptions.ClientNotExistException ex)
                {
                    return;
                }
                #endregion

                // The branches are exclusive and checked in order: any approved amount wins over
                // refunds, and refunds win over rejections. An order holding one approved and one
                // refunded payment is therefore handled as an approval.
                if (totalPay > decimal.Zero) //Aprobado (Full o Parcial)
                {
                    #region Bonus
                    // A welcome bonus is chosen only for a client without charges, and only if an
                    // enabled one is inside its assignment window. Otherwise, an enabled
                    // request-type bonus matching the bonuscode from the query is used; with
                    // neither, oBonus stays null.
                    Bonus oBonus = null;
                    List<Bonus> oBonusLoaded = Bonus.LoadAll(); 

                    //Si no tiene cargos, se le asigna el bono Bienvenida o el solicitado
                    if (!GST.Core.CasinoOnline.Client.HasCharges(oClient.IdClient))
                        oBonus = oBonusLoaded.Find(x => x.Type == Bonus.enType.BonusWelcome && x.Status == Bonus.enStatus.Enabled && DateTime.Now >= x.AssignStartDate && DateTime.Now <= x.AssignEndDate);
                    //Si no se le pudo asignar el bono Bienvenida, se le asigna el solicitado
                    if (oBonus == null && bonusCode != string.Empty)
                        oBonus = oBonusLoaded.Find(x => x.Type == Bonus.enType.BonusRequest && x.Status == Bonus.enStatus.Enabled && x.BonusCode == bonusCode);
                    #endregion

                    try
                    {
                        oDataServer.BeginTransaction();

                        // The movement must carry the notified number and belong to the notified
                        // client; otherwise the transaction is aborted and nothing changes.
                        MvtGame oMvtGame = MvtGame.Load(NoMvtGame);
                        //Sale si el Nro. Mov. no esta creado o no pertenece al cliente
                        if (oMvtGame.NoMvtGame != NoMvtGame || oMvtGame.IdClient != IdClient)
                        {
                            oDataServer.AbortTransaccion();
                            return;
                        }

                        // Active marks a movement this handler has already approved. A repeat
                        // notification then only looks for approved payment IDs not yet stored in
                        // ProviderTransaccionId. The first such ID is appended, committed, logged
                        // and emailed, and the call ends; if every ID is already stored, the
                        // transaction is aborted.
                        if (oMvtGame.oMvtGameAccount.Status == MvtGameAccount.enStatus.Active)
                        {
                            if (oMvtGame.ProviderTransaccionId != string.Empty && paymentIdsApproved.Count > 0)
                            {
                                foreach (string paymentIdApproved in paymentIdsApproved)
                                {
                                    if (!oMvtGame.ProviderTransaccionId.Contains(paymentIdApproved))
                                    {
                                        // The first approval stays before a pipe, and later extras
                                        // follow it comma-separated: "111" plus "222" becomes
                                        // "111|222", then "333" makes "111|222,333", and each
                                        // further ID extends the part after the pipe.
                                        var paymentIds = oMvtGame.ProviderTransaccionId.Split('|');

                                        if (paymentIds.Length == 1)
                                            oMvtGame.ProviderTransaccionId = paymentIds[0] + "|" + paymentIdApproved;
                                        else if (paymentIds.Length == 2)
                                            oMvtGame.ProviderTransaccionId = paymentIds[0] + "|" + paymentIds[1] + "," + paymentIdApproved;
                                        oMvtGame.Update(oDataServer);

                                        oDataServer.EndTransaction();
                                        Logger.AddMP("MercadoPagoNotificationPay Duplication Pay Approved:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: id de Pago no procesado debido a que el movimiento ya se encuentra Aprobado (NORMAL) - paymentId: " + paymentIdApproved);

                                        var to = Configure.MPCheckoutproEmailTo;
                                        var subject = "Detección de pago duplicado de Mercado Pago - Mro. Mov: " + oMvtGame.NoMvtGame;
                                        var body = "Se detectó un pago duplicado. Pago (paymentId) no procesado debido a que el movimiento (Nro. Mov.) ya se encuentra Aprobado (NORMAL)<br/><br/>" +
                                                    "Id de Cliente: " + oMvtGame.IdClient + "<br/>" +
                                                    "Nombre y Apellido: " + oClient.Name + " " + oClient.LastName + "<br/>" +
                                                    oClient.DocumentType.Name + ": " + oClient.DocumentNumber + "<br/>" +
                                                    "Nro. Mov: " + oMvtGame.NoMvtGame + "<br/>" +
                                                    "PaymentId/Operación (Mercado Pago): " + paymentIdApproved + "<br/>" +
                                                    "Monto: $" + totalPay;
                                        // The alert goes to MPCheckoutproEmailTo only after the
                                        // appended ID has been committed.
                                        SendMail(to, subject, body);

                                        return;
                                    }
                                }
                            }

                            oDataServer.AbortTransaccion();
                            return;
                        }

                        if (isApproved == true)
                        {
                            // The previous balance goes into the movement's Balance before the
                            // balance entry takes the movement's own Amount. That Amount was fixed
                            // when the deposit was created; it is not the order's totalPay.
                            Balance oMvtGameBalance = Balance.Load((short)MvtGame.enGame.Casino_Online_Web, oClient.IdClient, oDataServer);

                            oMvtGame.Balance = oMvtGameBalance.Amount;
                            oMvtGameBalance.Amount = oMvtGame.Amount;
                            oMvtGameBalance.TSMvt = DateTime.Now;  
                            oMvtGameBalance.Update(oDataServer);

                            //Se confirma la mvt
                            oMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Active;
                            // Obs holds the two comma-joined objects written at preference time.
                            // Wrapping them in brackets with a third object yields an array such
                            // as
                            // [{"Request":...},{"PreferenceId":...},{"NotificationQuery":...,"Status":"Approved"}].
                            // ProviderTransaccionId becomes the approved IDs joined by commas, for
                            // example "111,222".
                            oMvtGame.oMvtGameAccount.Obs = "[" + oMvtGame.oMvtGameAccount.Obs + ",{\"NotificationQuery\":" + JsonConvert.SerializeObject(queryString).ToString() + ",\"Status\":\"Approved\"}]";
                            oMvtGame.ProviderTransaccionId = string.Join(",", paymentIdsApproved);
                            oMvtGame.Update(oDataServer);

                            // A linked teller movement, when one is found, is activated in the
                            // same transaction.
                            var oMvtTeller = MvtTeller.Load(oDataServer, oMvtGame.oMvtGameAccount.NoMvtTeller);
                            if (oMvtTeller != null) {
                                oMvtTeller.Status = GST.Core.Teller.enStatus.Active;
                                oMvtTeller.UpdateQR(oDataServer);
                            }

                            //Se le asigna el bono a cliente(MvtBonus)
                            if (oBonus != null)
                            {
                                // The bonus is granted on the movement amount. The bonus's point
                                // of sale is attached only when the client has none yet, and a
                                // failure there is swallowed so that it never blocks the approval.
                                MvtBonus.Create(oBonus.IdBonus, oClient.IdClient, oMvtGame.Amount, string.Empty);

                                //Asigno el punto de venta a Cliente - PuntoVenta si no lo tenia asignado
                                if (!ClientPointSale.IsAsigned(oClient.IdClient) && oBonus.IdPointSale != null && (oBonus.IdPointSale ?? 0) > 0)
                                {
                                    try
                                    {
                                        ClientPointSale.Create((int)oBonus.IdPointSale, oClient.IdClient);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }

                            oDataServer.EndTransaction();
                            Logger.AddMP("MercadoPagoNotificationPay Approved:" + JsonConvert.SerializeObject(merchantOrder).ToString());
                        }
                        else
                        {
                            // A partial approval commits nothing and leaves the movement as it
                            // was; a later notification whose approved total reaches the order
                            // total completes it.
                            oDataServer.AbortTransaccion();
                            Logger.AddMP("MercadoPagoNotificationPay Approved Parcial:" + JsonConvert.SerializeObject(merchantOrder).ToString());
                        }

                    }
                    catch (Exception ex)
                    {
                        oDataServer.AbortTransaccion();
                        Logger.AddMP("Error MercadoPagoNotificationPay Approved:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: " + ex.Message);
                        throw ex;
                    }

                } else if (isRefunded) { //Devuelto

                    try {
                        oDataServer.BeginTransaction();

                        MvtGame oMvtGame = MvtGame.Load(NoMvtGame);
                        // Only an Active movement is reversed. A pending or already cancelled one
                        // falls through to the abort at the end of this block, so a repeated
                        // refund notification changes nothing.
                        if (oMvtGame.oMvtGameAccount.Status == MvtGameAccount.enStatus.Active) {

                            //Si tiene paymentId, verifica con alguno de los devueltos
                            if (oMvtGame.ProviderTransaccionId != string.Empty && paymentIdsRefunded.Count > 0) {
                                foreach (string paymentIdRefunded in paymentIdsRefunded) {
                                    if (!oMvtGame.ProviderTransaccionId.Contains(paymentIdRefunded)) {
                                        Logger.AddMP("MercadoPagoNotificationPay Duplication Pay Refunded:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: id de Pago no procesado debido a que el movimiento se encuentra Aprobado (NORMAL) pero no se corresponde con el utilizado para la aprobación - paymentId: " + paymentIdRefunded);
                                        oDataServer.AbortTransaccion();
                                        return;
                                    }
                                }
                            }

                            Balance oMvtGameBalance = Balance.Load((short)MvtGame.enGame.Casino_Online_Web, oClient.IdClient, oDataServer);

                            oMvtGame.Balance = oMvtGameBalance.Amount;
                            // The balance entry is the negative movement amount, so a 500 deposit
                            // is reversed with -500. The movement and any linked teller movement
                            // become Cancel, and ProviderTransaccionId now lists the refunded IDs.
                            oMvtGameBalance.Amount = oMvtGame.Amount * -1;
                            oMvtGameBalance.TSMvt = DateTime.Now;  
                            oMvtGameBalance.Update(oDataServer);

                            //Se cancela la mvt
                            oMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Cancel;
                            oMvtGame.oMvtGameAccount.Obs = "[" + oMvtGame.oMvtGameAccount.Obs + ",{\"NotificationQuery\":" + JsonConvert.SerializeObject(queryString).ToString() + ",\"Status\":\"Refunded\"}]";
                            oMvtGame.ProviderTransaccionId = string.Join(",", paymentIdsRefunded);
                            oMvtGame.Update(oDataServer);

                            var oMvtTeller = MvtTeller.Load(oDataServer, oMvtGame.oMvtGameAccount.NoMvtTeller);
                            if (oMvtTeller != null) {
                                oMvtTeller.Status = GST.Core.Teller.enStatus.Cancel;
                                oMvtTeller.UpdateQR(oDataServer);
                            }

                            oDataServer.EndTransaction();
                            Logger.AddMP("MercadoPagoNotificationPay Refunded:" + JsonConvert.SerializeObject(merchantOrder).ToString());
                            return;
                        }

                        oDataServer.AbortTransaccion();
                    }
                    catch (Exception ex) {
                        oDataServer.AbortTransaccion();
                        Logger.AddMP("Error MercadoPagoNotificationPay Refunded:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message:" + ex.Message);
                        throw ex;
                    }
                }
                else if (isRejected) { //Rechazado

                    try {
                        oDataServer.BeginTransaction();

                        MvtGame oMvtGame = MvtGame.Load(NoMvtGame);

                        //CASO: si estaba abierto y se le aprovo el monto y luego se lo devolvieron, antes que llegue esta notificaciòn ya se lo pasò a Cerrado 
                        if (oMvtGame.oMvtGameAccount.Status == MvtGameAccount.enStatus.Cancel) {
                            oDataServer.AbortTransaccion();
                            return;
                        }

                        //Si estaba Abierto, se lo pasa a Cerrado
                        if (oMvtGame.oMvtGameAccount.Status == MvtGameAccount.enStatus.Active) {
                            //Si tiene paymentId, verifica con alguno de los rechazados xq si tiene alguno aprovado entonces no se debe procesar este rechazado
                            if (oMvtGame.ProviderTransaccionId != string.Empty && paymentIdsRejected.Count > 0) {
                                foreach (string paymentIdRejected in paymentIdsRejected) {
                                    if (!oMvtGame.ProviderTransaccionId.Contains(paymentIdRejected)) {
                                        Logger.AddMP("MercadoPagoNotificationPay Duplication Pay Rejected:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: id de Pago no procesado debido a que el movimiento se encuentra Aprobado (NORMAL) pero no se corresponde con el utilizado para la aprobación - paymentId: " + paymentIdRejected);
                                        oDataServer.AbortTransaccion();
                                        return;
                                    }
                                }
                            }

                            // Only an approved movement had its balance credited, so only then is
                            // the amount reversed. A movement that is neither Active nor Cancel is
                            // cancelled below with no balance change.
                            Balance oMvtGameBalance = Balance.Load((short)MvtGame.enGame.Casino_Online_Web, oClient.IdClient, oDataServer);

                            oMvtGame.Balance = oMvtGameBalance.Amount;
                            oMvtGameBalance.Amount = oMvtGame.Amount * -1;
                            oMvtGameBalance.TSMvt = DateTime.Now;  
                            oMvtGameBalance.Update(oDataServer);
                        }

                        //Se anula la mvt
                        oMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Cancel;
                        // The Obs array gains a Rejected entry, and ProviderTransaccionId is
                        // replaced by the rejected IDs, whether or not the movement had been
                        // approved.
                        oMvtGame.oMvtGameAccount.Obs = "[" + oMvtGame.oMvtGameAccount.Obs + ",{\"NotificationQuery\":" + JsonConvert.SerializeObject(queryString).ToString() + ",\"Status\":\"Rejected\"}]";
                        oMvtGame.ProviderTransaccionId = string.Join(",", paymentIdsRejected);
                        oMvtGame.Update(oDataServer);

                        // A linked teller movement is cancelled in the same transaction.
                        var oMvtTeller = MvtTeller.Load(oDataServer, oMvtGame.oMvtGameAccount.NoMvtTeller);
                        if (oMvtTeller != null) { 
                            oMvtTeller.Status = GST.Core.Teller.enStatus.Cancel;
                            oMvtTeller.UpdateQR(oDataServer);
                        }

                        oDataServer.EndTransaction();
                        Logger.AddMP("MercadoPagoNotificationPay Rejected:" + JsonConvert.SerializeObject(merchantOrder));
                        return;
                    }
                    catch (Exception ex) {
                        // A failure in any branch aborts the transaction, logs the order and
                        // rethrows, so the notifier receives an error reply instead of an empty
                        // success.
                        oDataServer.AbortTransaccion();
                        Logger.AddMP("Error MercadoPagoNotificationPay Rejected:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: " + ex.Message);
                        throw ex;
                    }
                }
            }
        }

        #endregion
    }
}
