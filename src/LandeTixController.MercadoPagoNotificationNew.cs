/*
 * Receives MercadoPago webhook notifications for the deposit movement named in the route, fetches
 * the related merchant order through the MercadoPago SDK, and sorts its payments into approved,
 * rejected or cancelled, and refunded or charged-back. From that result it credits or debits the
 * client's Casino_Online_Web balance, marks the game movement and its teller movement Normal or
 * Refunded, and may grant a first-load or code bonus. All database writes share one transaction on
 * lOSql. An approved payment that arrives for a movement that is already Normal is recorded in
 * ProviderTransaccionId and reported by mail. A separate helper posts a refund request for one
 * payment id over plain HTTP and reports success only on HTTP 201.
 */
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Security;
using GST.Core.Security.Exceptions;
using GST.Core.Teller;
using GST.Library;
using MercadoPago.Client;
using MercadoPago.Client.MerchantOrder;
using MercadoPago.Client.Payment;
using MercadoPago.Config;
using MercadoPago.Resource.MerchantOrder;
using MercadoPago.Resource.Payment;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {
        /// <summary>
        /// Permite Notificar Pago de MercadoPago a nuestro sistema desde QR
        /// </summary>
        [Route("api/LandeTix/MercadoPagoNotificationPayNew/{IdClientParam}/{NoMvtGameParam}")]
        [HttpPost]
        public void MercadoPagoNotificationPayNew(string IdClientParam, string NoMvtGameParam, JObject jsonData)
        {
            //Se asegura que solo entre una vez, dado que puede llegar varias notificaciones mientras se procesa una
            lock (lockObject)
            {
                // Convert throws on non-numeric route values, so such a request fails inside the
                // lock before the query string is read.
                long lIdClient = Convert.ToInt64(IdClientParam);
                int lNoMvtGame = Convert.ToInt32(NoMvtGameParam);

                // The notification type, resource id and optional bonus code come from the query
                // string; the jsonData body is never read.
                var queryParameters = Request.GetQueryNameValuePairs();

                string typeWebHook = null;
                long idWebHook = 0;
                string bonusCode = string.Empty;

                // If a key appears more than once, the last value wins.
                foreach (var parameter in queryParameters)
                {
                    if (parameter.Key == "topic")
                    {
                        typeWebHook = parameter.Value;
                    }
                    else if (parameter.Key == "id")
                    {
                        // An empty id leaves idWebHook at 0, which makes the method return at the
                        // next check.
                        if (parameter.Value != string.Empty)
                            idWebHook = Convert.ToInt64(parameter.Value);
                    }
                    else if (parameter.Key == "bonuscode")
                    {
                        bonusCode = parameter.Value;
                    }
                }

                // A notification without a topic or an id is ignored and nothing is logged.
                if (typeWebHook == null || idWebHook == 0)
                    return;

                // This uses the "New" access token, while MercadoPagoRefundPay authenticates with
                // MPCheckoutproAccessToken.
                string accessToken = Configure.MPCheckoutproAccessTokenNew;

                RequestOptions requestOptions = new RequestOptions();
                try
                {
                    requestOptions.AccessToken = accessToken;
                }
                catch { }
                // The SDK clients below are created without RequestOptions, so they authenticate
                // through this process-wide static token.
                MercadoPagoConfig.AccessToken = accessToken;

                MerchantOrderClient merchantOrderClient = new MerchantOrderClient();
                MerchantOrder merchantOrder = null;
                try
                {
                    switch (typeWebHook)
                    {
                        // A payment is fetched only to find its order. Order.Id.Value throws if
                        // the payment has no order, and that exception is logged and rethrown
                        // below.
                        case "payment":
                            PaymentClient paymentClient = new PaymentClient();
                            Payment payment = paymentClient.Get(idWebHook);
                            merchantOrder = merchantOrderClient.Get(payment.Order.Id.Value);
                            break;
                        case "merchant_order":
                            merchantOrder = merchantOrderClient.Get(idWebHook);
                            break;
                        // Any other topic is ignored.
                        default:
                            return;
                    }
                }
                catch (Exception exc)
                {
                    // The error is logged and then rethrown, so the caller gets a failure
                    // response.
                    Logger.AddMP("MercadoPagoNotificationPay Error:" + exc.Message);
                    throw exc;
                }

                //La orden debe corresponder al Nro. Mov. de la notificación
                if (merchantOrder == null || merchantOrder.ExternalReference != lNoMvtGame.ToString())
                {
                    // ExternalReference must equal the route's movement number as a decimal
                    // string, for example "1234". Otherwise the order belongs to another movement
                    // and processing stops.
                    Logger.AddMP("MercadoPagoNotificationPay ExternalReference no corresponde al Nro. Mov.: " + lNoMvtGame);
                    return;
                }

                // The totals and flags cover every payment in the order, because one order can mix
                // statuses, such as a rejected attempt followed by an approved one.
                decimal vAmountTotalApproved = 0;
                bool vFullyAmountApproved = false;
                bool vPartialAmountRejected = false;
                bool vPartialAmountRefunded = false;
                List<string> vListPaymentApproved = new List<string>();
                List<string> vListPaymentRefunded = new List<string>();
                List<string> vListPaymentRejected = new List<string>();

                foreach (MerchantOrderPayment payment in merchantOrder.Payments)
                {
                    if (payment.Status == "approved")
                    {
                        // A null TransactionAmount counts as zero.
                        vAmountTotalApproved = vAmountTotalApproved + (payment.TransactionAmount ?? decimal.Zero);
                        if (payment.Id.HasValue)
                            vListPaymentApproved.Add(payment.Id.ToString());
                    }

                    // A rejected or cancelled payment only sets a flag and records its id; no
                    // amount is added.
                    if (payment.Status == "rejected" || payment.Status == "cancelled")
                    {
                        vPartialAmountRejected = true;
                        if (payment.Id.HasValue)
                            vListPaymentRejected.Add(payment.Id.ToString());
                    }

                    // A refunded or charged-back payment also only sets a flag and records its id.
                    if (payment.Status == "refunded" || payment.Status == "charged_back")
                    {
                        vPartialAmountRefunded = true;
                        if (payment.Id.HasValue)
                            vListPaymentRefunded.Add(payment.Id.ToString());
                    }
                }

                // Example: TotalAmount 1000 with approved payments of 600 and 400 gives 1000 >=
                // 1000, so the order is fully approved. With only the 600 approved it is partial,
                // and the approval path below aborts without changes. If TotalAmount is null, the
                // lifted comparison is false.
                if (vAmountTotalApproved >= merchantOrder.TotalAmount)
                {
                    vFullyAmountApproved = true;
                }

                // When nothing is actionable, for example only pending payments, the method exits
                // before touching the database.
                if (vAmountTotalApproved == decimal.Zero && !vPartialAmountRejected && !vPartialAmountRefunded)
                    return;

                DataServer lOSql = new MsSQLServer(DataAccess.DSN);
                GST.Core.Security.Client lClient = new GST.Core.Security.Client();
                try
                {
                    // An unknown client stops processing silently.
                    lClient = GST.Core.Security.Client.LoadClientByID(lIdClient, lOSql);
                }
                catch (ClientNotExistException)
                {
                    return;
                }

                // Branch priority: any approved amount takes the approval path even if other
                // payments were rejected or refunded. Refunds are checked before rejections.
                if (vAmountTotalApproved > decimal.Zero)
                {
                    Bonus lBonusStart = null;
                    List<Bonus> vListBonus = Bonus.LoadAll();

                    #region Bonus Primera Carga
                    // The first-load bonus applies only when the client has no earlier charges and
                    // an active Start bonus covers the current time. Find returns the first match
                    // in the order LoadAll returns them.
                    if (!GST.Core.CasinoOnline.Client.HasCharges(lClient.IdClient))
                    {
                        lBonusStart = vListBonus.Find(x => x.Type.Equals(Bonus.enType.Start)
                            && x.Status.Equals(Bonus.enStatus.Activo)
                            && x.AssignStartDate <= DateTime.Now
                            && x.AssignEndDate >= DateTime.Now);
                    }
                    #endregion
                    #region Bonus Código
                    // The code bonus is a fallback used only when no first-load bonus matched, and
                    // its lookup does not check assign dates.
                    if (lBonusStart == null && bonusCode != string.Empty)
                    {
                        lBonusStart = vListBonus.Find(x => x.Type.Equals(Bonus.enType.Code)
                            && x.Status.Equals(Bonus.enStatus.Activo)
                            && x.BonusCode == bonusCode);
                    }
                    #endregion
                    try
                    {
                        // The bonus lookups above run outside the transaction. Everything from
                        // here until EndTransaction or AbortTransaccion runs inside it.
                        lOSql.BeginTransaction();

                        MvtGame lMvtGame = MvtGame.Load(lNoMvtGame); //obtengo el movimiento
                        // A loaded movement whose number or client differs from the route is not
                        // touched.
                        if (lMvtGame.NoMvtGame != lNoMvtGame || lMvtGame.IdClient != lIdClient)
                        {
                            lOSql.AbortTransaccion();
                            return;
                        }

                        // An already approved movement gets no balance change. Only approved
                        // payment ids that are not yet stored in ProviderTransaccionId are
                        // handled, as duplicates.
                        if (lMvtGame.oMvtGameAccount.Status == MvtGameAccount.enStatus.Normal)
                        {
                            if (lMvtGame.ProviderTransaccionId != string.Empty && vListPaymentApproved.Count > 0)
                            {
                                foreach (string idPago in vListPaymentApproved)
                                {
                                    // Contains is a plain substring test on the stored text, not a
                                    // match against whole ids.
                                    if (!lMvtGame.ProviderTransaccionId.Contains(idPago))
                                    {
                                        // A new id is appended: stored "111" becomes "111|222",
                                        // and stored "111|222" becomes "111|222,333". With three
                                        // or more '|' parts the value is saved unchanged, but the
                                        // notice is still logged and mailed.
                                        string[] vProviderTransaccionIdSplit = lMvtGame.ProviderTransaccionId.Split('|');
                                        if (vProviderTransaccionIdSplit.Length == 1)
                                        {
                                            lMvtGame.ProviderTransaccionId = vProviderTransaccionIdSplit[0] + '|' + idPago;
                                        }
                                        else if (vProviderTransaccionIdSplit.Length == 2)
                                        {
                                            lMvtGame.ProviderTransaccionId = vProviderTransaccionIdSplit[0] + '|' + vProviderTransaccionIdSplit[1] + ',' + idPago;
                                        }

                                        // The method commits and returns on the first new id, so
                                        // other new ids in the same order are not appended in this
                                        // pass.
                                        lMvtGame.Update(lOSql);
                                        lOSql.EndTransaction();

                                        Logger.AddMP("MercadoPagoNotificationPay Duplication Pay Approved:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: id de Pago no procesado debido a que el movimiento ya se encuentra Aprobado (NORMAL) - paymentId: " + idPago);
                                        string vToMail = Configure.MPCheckoutproEmailTo;
                                        string vSubject = "Detección de pago duplicado de Mercado Pago - Mro. Mov: " + lMvtGame.NoMvtGame.ToString();
                                        string vBody = "Se detectó un pago duplicado. Pago (paymentId) no procesado debido a que el movimiento (Nro. Mov.) ya se encuentra Aprobado (NORMAL)<br/><br/>Id de Cliente: "
                                        + lMvtGame.IdClient.ToString()
                                        + "<br/>Nombre y Apellido: "
                                        + lClient.Name + " " + lClient.LastName
                                        + "<br/>" + lClient.DocumentType.Name + ": "
                                        + lClient.DocumentNumber
                                        + "<br/>Nro. Mov: "
                                        + lMvtGame.NoMvtGame.ToString()
                                        + "<br/>PaymentId/Operación (Mercado Pago): "
                                        + idPago
                                        + "<br/>Monto: $"
                                        + vAmountTotalApproved.ToString();

                                        // The mail is sent after the commit. Its amount is the
                                        // whole approved total, not only this payment.
                                        SendMail(vToMail, vSubject, vBody);
                                        return;
                                    }
                                }
                            }

                            // No new ids were found, so there is nothing to write.
                            lOSql.AbortTransaccion();
                            return;
                        }

                        // A partial approval leaves the movement in its current state; a later
                        // notification that covers the rest can complete it.
                        if (vFullyAmountApproved) //Está totalmente aprobada la compra
                        {
                            // The movement keeps the balance read before the update.
                            // lBalance.Amount is then set to the movement amount itself, not to a
                            // computed sum, before Update.
                            Balance lBalance = Balance.Load((short)MvtGame.enGame.Casino_Online_Web, lClient.IdClient, lOSql);
                            lMvtGame.Balance = lBalance.Amount;
                            lBalance.Amount = lMvtGame.Amount;
                            lBalance.TSMvt = DateTime.Now;
                            lBalance.Update(lOSql);

                            lMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Normal;
                            // Obs is wrapped in brackets and a new JSON object is appended. For
                            // example, "{a}" becomes
                            // "[{a},{"NotificationQuery":[...],"Status":"Approved"}]", and each
                            // later notification nests one more bracket level.
                            lMvtGame.oMvtGameAccount.Obs = "[" + lMvtGame.oMvtGameAccount.Obs + ",{\"NotificationQuery\":" + JsonConvert.SerializeObject(queryParameters).ToString() + ",\"Status\":\"Approved\"}]";
                            // The stored ids are replaced by the comma-joined approved ids, for
                            // example "111,222". The duplicate checks above search this text.
                            lMvtGame.ProviderTransaccionId = string.Join(",", vListPaymentApproved);
                            lMvtGame.Update(lOSql);

                            // A movement may have no teller movement; in that case only the game
                            // side is updated.
                            MvtTeller lMvtTeller = MvtTeller.Load(lOSql, lMvtGame.oMvtGameAccount.NoMvtTeller);
                            if (lMvtTeller != null)
                            {
                                lMvtTeller.Status = GST.Core.Teller.enStatus.Normal;
                                lMvtTeller.UpdateQR(lOSql);
                            }

                            if (lBonusStart != null)
                            {
                                // The bonus is created from the movement amount. MvtBonus.Create
                                // is not given lOSql.
                                MvtBonus.Create(lBonusStart.IdBonus, lClient.IdClient, lMvtGame.Amount, string.Empty);
                                if (!ClientPointSale.IsAsigned(lClient.IdClient))
                                {
                                    if (lBonusStart.IdPointSale != null)
                                    {
                                        if (lBonusStart.IdPointSale > 0)
                                        {
                                            try
                                            {
                                                // A failure to assign the point of sale is
                                                // swallowed, so the approval still commits.
                                                ClientPointSale.Create((int)lBonusStart.IdPointSale, lClient.IdClient);
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }

                            lOSql.EndTransaction();
                            Logger.AddMP("MercadoPagoNotificationPay Approved:" + JsonConvert.SerializeObject(merchantOrder).ToString());
                        }
                        else
                        {
                            // In the partial case nothing is written and only the order is logged.
                            lOSql.AbortTransaccion();
                            Logger.AddMP("MercadoPagoNotificationPay Approved Parcial:" + JsonConvert.SerializeObject(merchantOrder).ToString());
                        }

                        return;
                    }
                    catch (Exception exc)
                    {
                        // Any failure rolls back the whole approval, is logged with the order, and
                        // is rethrown.
                        lOSql.AbortTransaccion();
                        Logger.AddMP("Error MercadoPagoNotificationPay Approved:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: " + exc.Message);
                        throw exc;
                    }
                }
                else if (vPartialAmountRefunded)
                {
                    try
                    {
                        lOSql.BeginTransaction();
                        MvtGame lMvtGame = MvtGame.Load(lNoMvtGame); //obtengo el movimiento

                        // A refund reverses only a movement that is Normal and belongs to this
                        // client; a pending movement is left untouched.
                        if (lMvtGame.oMvtGameAccount.Status == MvtGameAccount.enStatus.Normal && lMvtGame.IdClient == lIdClient)
                        {
                            if (lMvtGame.ProviderTransaccionId != string.Empty && vListPaymentRefunded.Count > 0)
                            {
                                foreach (string idPago in vListPaymentRefunded)
                                {
                                    // A refunded id missing from ProviderTransaccionId is not the
                                    // payment that approved this movement, so the reversal is
                                    // aborted.
                                    if (!lMvtGame.ProviderTransaccionId.Contains(idPago))
                                    {
                                        Logger.AddMP("MercadoPagoNotificationPay Duplication Pay Refunded:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: id de Pago no procesado debido a que el movimiento se encuentra Aprobado (NORMAL) pero no se corresponde con el utilizado para la aprobación - paymentId: " + idPago);
                                        lOSql.AbortTransaccion();
                                        return;
                                    }
                                }
                            }

                            Balance lBalance = Balance.Load((short)MvtGame.enGame.Casino_Online_Web, lClient.IdClient, lOSql);
                            lMvtGame.Balance = lBalance.Amount;
                            // The movement amount is negated, so a movement of 500 gives -500.
                            lBalance.Amount = lMvtGame.Amount * -1;
                            lBalance.TSMvt = DateTime.Now;
                            lBalance.Update(lOSql);

                            lMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Refunded;
                            lMvtGame.oMvtGameAccount.Obs = "[" + lMvtGame.oMvtGameAccount.Obs + ",{\"NotificationQuery\":" + JsonConvert.SerializeObject(queryParameters).ToString() + ",\"Status\":\"Refunded\"}]";
                            // The stored ids are replaced by the refunded ids.
                            lMvtGame.ProviderTransaccionId = string.Join(",", vListPaymentRefunded);
                            lMvtGame.Update(lOSql);

                            MvtTeller lMvtTeller = MvtTeller.Load(lOSql, lMvtGame.oMvtGameAccount.NoMvtTeller);
                            if (lMvtTeller != null)
                            {
                                lMvtTeller.Status = GST.Core.Teller.enStatus.Refunded;
                                lMvtTeller.UpdateQR(lOSql);
                            }

                            lOSql.EndTransaction();
                            Logger.AddMP("MercadoPagoNotificationPay Refunded:" + JsonConvert.SerializeObject(merchantOrder).ToString());
                            return;
                        }
                        else
                        {
                            lOSql.AbortTransaccion();
                            return;
                        }

                    }
                    catch (Exception exc)
                    {
                        lOSql.AbortTransaccion();
                        Logger.AddMP("Error MercadoPagoNotificationPay Refunded:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message:" + exc.Message);
                        throw exc;
                    }
                }
                else if (vPartialAmountRejected)
                {
                    try
                    {
                        lOSql.BeginTransaction();
                        MvtGame lMvtGame = MvtGame.Load(lNoMvtGame); //obtengo el movimiento
                        // A movement that is already Refunded, or that belongs to another client,
                        // is left as is.
                        if (lMvtGame.oMvtGameAccount.Status == MvtGameAccount.enStatus.Refunded || lMvtGame.IdClient != lIdClient)
                        {
                            lOSql.AbortTransaccion();
                            return;
                        }

                        // Only a Normal movement gets the balance reversal. A pending movement
                        // skips it and is only marked below.
                        if (lMvtGame.oMvtGameAccount.Status == MvtGameAccount.enStatus.Normal)
                        {
                            if (lMvtGame.ProviderTransaccionId != string.Empty && vListPaymentRejected.Count > 0)
                            {
                                foreach (string idPago in vListPaymentRejected)
                                {
                                    // As with refunds, a rejected id that is not stored on the
                                    // Normal movement aborts the reversal.
                                    if (!lMvtGame.ProviderTransaccionId.Contains(idPago))
                                    {
                                        Logger.AddMP("MercadoPagoNotificationPay Duplication Pay Rejected:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: id de Pago no procesado debido a que el movimiento se encuentra Aprobado (NORMAL) pero no se corresponde con el utilizado para la aprobación - paymentId: " + idPago);
                                        lOSql.AbortTransaccion();
                                        return;
                                    }
                                }
                            }

                            Balance lBalance = Balance.Load((short)MvtGame.enGame.Casino_Online_Web, lClient.IdClient, lOSql);
                            lMvtGame.Balance = lBalance.Amount;
                            lBalance.Amount = lMvtGame.Amount * -1;
                            lBalance.TSMvt = DateTime.Now;
                            lBalance.Update(lOSql);
                        }

                        // This point is reached for both Normal and pending movements. The status
                        // becomes Refunded, while Obs records "Rejected".
                        lMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Refunded;
                        lMvtGame.oMvtGameAccount.Obs = "[" + lMvtGame.oMvtGameAccount.Obs + ",{\"NotificationQuery\":" + JsonConvert.SerializeObject(queryParameters).ToString() + ",\"Status\":\"Rejected\"}]";
                        // The stored ids are replaced by the rejected or cancelled ids.
                        lMvtGame.ProviderTransaccionId = string.Join(",", vListPaymentRejected);
                        lMvtGame.Update(lOSql);

                        MvtTeller lMvtTeller = MvtTeller.Load(lOSql, lMvtGame.oMvtGameAccount.NoMvtTeller);
                        if (lMvtTeller != null)
                        {
                            lMvtTeller.Status = GST.Core.Teller.enStatus.Refunded;
                            lMvtTeller.UpdateQR(lOSql);
                        }
                        lOSql.EndTransaction();
                        // The order is logged only after the commit succeeds.
                        Logger.AddMP("MercadoPagoNotificationPay Rejected:" + JsonConvert.SerializeObject(merchantOrder));
                        return;
                    }
                    catch (Exception exc)
                    {
                        // Any failure rolls back the rejection handling and is rethrown.
                        lOSql.AbortTransaccion();
                        Logger.AddMP("Error MercadoPagoNotificationPay Rejected:" + JsonConvert.SerializeObject(merchantOrder).ToString() + " - Message: " + exc.Message);
                        throw exc;
                    }
                }
            }
        }

        /// <summary>
        /// Permite hacer el reintegro de un pago en MercadoPago
        /// </summary>
        private bool MercadoPagoRefundPay(Int64 pPaymentId)
        {
            try
            {
                // A non-positive payment id returns false and no request is sent.
                if (pPaymentId > 0)
                {
                    // The URL is MercadoPagoPaymentsURL followed by the id and "/refunds". The
                    // POST is sent with no body.
                    HttpWebRequest lHttpWebRequest = (HttpWebRequest)WebRequest.Create(Configure.MercadoPagoPaymentsURL + pPaymentId.ToString() + "/refunds");
                    lHttpWebRequest.ContentType = "application/json";
                    lHttpWebRequest.Headers.Add("Authorization", "Bearer " + Configure.MPCheckoutproAccessToken);
                    lHttpWebRequest.Method = "POST";
                    // The request object itself is serialized into the log before sending.
                    Logger.AddMP("MercadoPagoRefundPay Request:" + JsonConvert.SerializeObject(lHttpWebRequest).ToString());

                    // GetResponse throws a WebException for error statuses; that lands in the
                    // catch, which logs it and returns false.
                    HttpWebResponse lHttpWebResponse = (HttpWebResponse)lHttpWebRequest.GetResponse();
                    string lResponse;
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(lHttpWebResponse.GetResponseStream()))
                    {
                        lResponse = streamReader.ReadToEnd();
                        Logger.AddMP("MercadoPagoRefundPay Response payment.Id:" + pPaymentId.ToString() + "- result:" + lResponse);
                    }

                    // Only HTTP 201 Created counts as success; any other success status returns
                    // false.
                    if (lHttpWebResponse.StatusCode == HttpStatusCode.Created)
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
            catch (Exception exc)
            {
                // The exception is only logged, and execution falls through to return false.
                Logger.AddMP("Error MercadoPagoRefundPay payment.Id:" + pPaymentId.ToString() + "- Error Message:" + exc.Message);
            }
            return false;
        }
    }
}
