/*
 * Refunds a card deposit that was charged through Prisma. The caller supplies a username and a
 * movement number; the movement must belong to that user and be a credit or debit card deposit.
 * The movement is then flagged CheckedDCoordinator and a refund is posted for its stored provider
 * transaction id. If the reply is approved, a new refund movement is created and the balance is
 * debited in one transaction.
 */
using System;
using System.Web;
using System.Web.Http;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.AccessControl;
using Newtonsoft.Json.Linq;
using GST.Core.Security;
using GST.Core.Teller;
using System.Web.Http.Cors;
using Newtonsoft.Json;
using System.Net;
using System.IO;
using Client = GST.Core.Security.Client;

namespace CasinoOL.Controllers
{
    /// <summary>
    /// Controlador de casino en linea
    /// </summary>
    public partial class LandeTixController : ApiController
    {
        /// <summary>
        /// Result codes are 0 when the refund is approved; 1 for an unknown user, a non-approved
        /// status or an unexpected failure; and 2 for a movement that does not qualify, a gateway
        /// error or a failure while recording the refund.
        /// </summary>
        [Route("api/LandeTix/PrismaRefund")]
        [HttpPost]
        public ResponseHelper PrismaRefund(JObject jsonData)
        {
            ResponseHelper oResult = new ResponseHelper();
            DataServer oDataServer = new MsSQLServer(DataAccess.DSN);
            GST.Core.Security.Client oClient = new Client();
            Balance oBalance;
            MvtGame TrxMvtGame;

            HttpWebResponse response = null;

            dynamic refundResult;
            string result;
            int Amount = 0;


            // UserName and NoOperation are both required, and NoOperation must be numeric because
            // Convert.ToInt32 turns it into the movement number.
            string UserName = ((dynamic)jsonData).UserName.Value;
            string Identificador = ((dynamic)jsonData).NoOperation.Value;


            try
            {
                oClient = Client.LoadClientUserName(UserName, oDataServer);
            }
            catch (Exception e)
            {
                oDataServer.AbortTransaccion();
                oResult.ResponseCode = 1;
                oResult.ResponseDesc = "No existe el Cliente";
                return oResult;
            }

            TrxMvtGame = MvtGame.Load(Convert.ToInt32(Identificador));

            // A movement belonging to another client, or of any operation other than a card
            // deposit, is rejected before anything is written.
            if(TrxMvtGame.IdClient !=oClient.IdClient || (TrxMvtGame.IdOperation != (short)MvtGame.enOperation.DepTarjCre && TrxMvtGame.IdOperation != (short)MvtGame.enOperation.DepTarjDeb))
            {
                oResult.ResponseCode = 2;
                oResult.ResponseDesc = "Errror en Refund Operacion a cancelar no es una cargar por Prisma " ;
                return oResult;
            }

            // The original movement's status changes before the gateway call and stays changed
            // whatever the refund outcome.
            TrxMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.CheckedDCoordinator;
            TrxMvtGame.Update(oDataServer);


            string Identifier = TrxMvtGame.ProviderTransaccionId;
            // The refund amount is the full original amount in cents, so 150.75 becomes 15075. It
            // is used only for the local entries, because the request body sent is always {}.
            Amount = (int)(TrxMvtGame.Amount * 100);


            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Configure.PrismaUrl + "/payments/" + Identifier + "/refunds");
            request.ContentType = "application/json";
            request.Method = "POST";
            request.Headers["apikey"] = Configure.PrismaApikeyPrivate;
            request.Headers["Cache-Control"] = "no-cache";

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write("{}");
                streamWriter.Flush();
                streamWriter.Close();
            }

            try
            {

                // An HTTP error reply still carries a body, so the WebException's response is read
                // like a success. Without one, response is null and the read throws into the outer
                // catch, which returns code 1.
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException we)
                {
                    response = (HttpWebResponse)we.Response;
                }


                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }

                refundResult = JsonConvert.DeserializeObject(result);

                //pudo no haber tenido error
                string status = string.Empty;
                string error = string.Empty;
                try
                {
                    status = refundResult.status.Value;
                }
                catch { }

                try
                {
                    error = refundResult.error_type.Value;
                    try
                    {
                        error += " - " + refundResult.validation_errors[0].code.Value;
                    }
                    catch { }
                    try
                    {
                        error += " : " + refundResult.validation_errors[0].param.Value;
                    }
                    catch { }
                }
                catch { }

                // A gateway error returns code 2 and leaves the balance unchanged.
                if(error != string.Empty)
                {
                    oResult.ResponseCode = 2;
                    oResult.ResponseDesc = "Errror en Refund : " + error;
                    return oResult;
                }

                try
                {
                    // The transaction covers the balance update and the creation of the refund
                    // movement.
                    oDataServer.BeginTransaction();
                    if (refundResult.status.Value == "approved")
                    {
                        oBalance = Balance.Load((short)MvtGame.enGame.Casino_Online_Web, oClient.IdClient, oDataServer);

                        TrxMvtGame = new MvtGame();
                        TrxMvtGame.Balance = oBalance.Amount;
                        // The balance receives the negated amount, so 15075 cents becomes -150.75.
                        // The new movement records the positive amount together with the balance
                        // before the refund, and uses IdOperation 1063.
                        oBalance.Amount = -(Decimal)Amount / 100;
                        oBalance.TSMvt = DateTime.Now;
                        oBalance.Update(oDataServer);

                        TrxMvtGame.Amount = (Decimal)Amount / 100;
                        TrxMvtGame.IdClient = oClient.IdClient;
                        TrxMvtGame.IdCasino = oClient.IdCasino;
                        TrxMvtGame.CasinoID = "";
                        TrxMvtGame.IdOperation = 1063;
                        TrxMvtGame.IdSession = 0;
                        TrxMvtGame.ProviderGameplayId = string.Empty;
                        // The new movement stores the refund's own id, not the original payment's.
                        // Obs records that id with the status, for example "Op: 987 - approved".
                        TrxMvtGame.ProviderTransaccionId = ((int)refundResult.id.Value).ToString();
                        TrxMvtGame.IdMachine = null;

                        TrxMvtGame.oMvtGameAccount = new MvtGameAccount();
                        TrxMvtGame.oMvtGameAccount.Provider = "Prisma";
                        TrxMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Approved;
                        TrxMvtGame.oMvtGameAccount.Obs = string.Format("Op: {0} - {1}", (int)refundResult.id.Value, refundResult.status.Value);

                        TrxMvtGame.Create(oDataServer);
                        oDataServer.EndTransaction();

                        oResult.ResponseCode = 0;
                        oResult.ResponseDesc = "Refund OK! " + refundResult.status.Value;
                        return oResult;
                    }
                    else
                    {
                        // On a non-approved status nothing new has been written, so the
                        // transaction is ended empty and code 1 is returned with the status.
                        oDataServer.EndTransaction();
                        oResult.ResponseCode = 1;
                        oResult.ResponseDesc = "Refund con error:  " + refundResult.status.Value;
                        return oResult;
                    }

                }
                catch (Exception e)
                {
                    // Aborting discards the balance and movement writes, and the full exception
                    // text is returned with code 2.
                    oDataServer.AbortTransaccion();
                    oResult.ResponseCode = 2;

                    oResult.ResponseDesc = "Errror en refund " + e.ToString();
                    return oResult;
                }
            }
            catch (Exception e)
            {
                // Failures outside the recording step, such as an unreadable reply, return code 1
                // with the exception text followed by its message.
                oResult.ResponseCode = 1;
                oResult.ResponseDesc = e.ToString() + " - " + e.Message;
                return oResult;
            }
        }
    }
}
