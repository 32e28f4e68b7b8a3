/*
 * Handles Mercado Pago webhook posts. For payment.updated notifications, it fetches the payment
 * from the Payments API and records a refund or chargeback against the client's online balance.
 * The status, refunded amount and ID are read from the fetched JSON, and processing continues only
 * when the fetched ID equals the notified one. A refund is written once: a movement stored under
 * operation 1062 marks the payment as handled. Otherwise, the original DepositOL movement is
 * reused to record a negative balance entry inside a transaction.
 */
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Teller;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace CasinoOL.Controllers
{
    /// <summary>
    /// Sevice class
    /// </summary>

    public partial class LandeTixController : ApiController
    {
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/MPWebHook")]
        [HttpPost]
        public void MPWebHook([FromBody] JObject jsonData)
        {
            dynamic requestData = jsonData;
            // type, action and data.id must all be present, since a missing one throws on the
            // dynamic access. Only the action value decides anything below.
            string Type = requestData.type.Value;
            string Action = requestData.action.Value;
            string IdPayment = requestData.data.id.Value;
            string Token = MPGetToken();
            DataServer oDataServer = new MsSQLServer(DataAccess.DSN);
            if (Action == "payment.updated")
            {
                // The payment ID is appended directly to Configure.MercadoPagoPaymentsURL.
                // GetResponse throws a WebException for a non-success HTTP status, which ends the
                // request before anything is written.
                HttpWebRequest MPrequest = (HttpWebRequest)WebRequest.Create($"{Configure.MercadoPagoPaymentsURL}{IdPayment}");
                MPrequest.ContentType = "application/json";
                MPrequest.Method = "GET";
                MPrequest.Headers.Add("Authorization", "Bearer  " + Token);
                HttpWebResponse MPresponse = (HttpWebResponse)MPrequest.GetResponse();

                string response;
                using (StreamReader reader = new StreamReader(MPresponse.GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                }
                dynamic jsonResult = JsonConvert.DeserializeObject(response);

                Int64 id = jsonResult.id.Value;
                String status = jsonResult.status.Value;
                String status_detail = jsonResult.status_detail.Value;
                Decimal transaction_amount = (Decimal)jsonResult.transaction_amount.Value;
                Decimal transaction_amount_refunded = (Decimal)jsonResult.transaction_amount_refunded.Value;
                Int64 merchant_account_id = Convert.ToInt64(jsonResult.merchant_account_id.Value);
                // Builds the lookup key from the payment ID's bytes. On a little-endian machine,
                // id 1 gives bytes 01 00 00 00 00 00 00 00, i.e. "0100000000000000", padded to 32
                // characters and prefixed, giving "0x01000000000000000000000000000000".
                String PaymentIdHex = "0x" + BitConverter.ToString(BitConverter.GetBytes(id)).Replace("-", string.Empty).PadRight(32, '0');
                if (Convert.ToInt64(IdPayment) == id)
                {
                    // Other statuses are acknowledged without any change.
                    if (status == "refunded" || status == "charged_back")
                    {
                        // A movement already stored under operation 1062 for this key means the
                        // refund was recorded earlier, so a repeated notification does nothing.
                        MvtGame oRefound = MvtGame.Load(PaymentIdHex, (short)1062);
                        if (oRefound == null)
                        {
                            oRefound = MvtGame.Load(PaymentIdHex, (short)TypeOperation.enOperation.DepositOL);
                            if (oRefound == null)
                            {
                                AddLog($"Payment.ID:{IdPayment} No encontrado en Refound!!!!");
                                // HttpResponseException with status OK ends the request with a 200
                                // reply, even though nothing was recorded.
                                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.OK));
                            }
                            try
                            {
                                oDataServer.BeginTransaction();
                                // The original deposit movement is reused. The client's current
                                // balance becomes the movement's Balance, the balance entry is set
                                // to the negative refunded amount (a 250 refund gives -250), and
                                // the object is created as a 1062 movement holding the plain
                                // decimal payment ID.
                                Balance balanceFake = Balance.Load((short)MvtGame.enGame.Casino_Online_Web, oRefound.IdClient, oDataServer);
                                oRefound.Balance = balanceFake.Amount;
                                balanceFake.Amount = -transaction_amount_refunded;
                                balanceFake.TSMvt = DateTime.Now;
                                balanceFake.UpdateNonBlock(oDataServer);
                                oRefound.Amount = transaction_amount_refunded;
                                oRefound.IdOperation = 1062;
                                oRefound.ProviderSessionId = $"{id}";
                                AddLog($"Payment.ID:{IdPayment} Refounded!!");
                                MvtGameAccount oMvtGameAccount = new MvtGameAccount();
                                oMvtGameAccount.Provider = "MP";
                                oMvtGameAccount.Status = MvtGameAccount.enStatus.PagoTarjeta;
                                oRefound.oMvtGameAccount = oMvtGameAccount;
                                oRefound.Create(oDataServer);
                                oDataServer.EndTransaction();
                            }
                            catch (Exception ex)
                            {
                                // On failure the transaction is aborted, and the exception is
                                // logged and rethrown.
                                oDataServer.AbortTransaccion();
                                AddLog(ex.ToString());
                                throw;
                            }
                        }

                    }
                }
            }
        }
    }
}
