/*
 * Handles a client's withdrawal request sent as JSON. It authenticates the user by name and
 * password, checks the withdrawal permission and the amount, then, inside one database
 * transaction, checks the balance, debits it and records a withdrawal movement. Every rejection
 * returns a nonzero ResponseCode and writes nothing. Code 0 means the movement was committed, and
 * its NoMvtGame is quoted in the reply, a client note and an email. ClientPayTransCancel later
 * reverses such a movement by that number and by operation code 1060.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GST.Core.CasinoOnline;
using GST.Core.AccessControl;
using GST.Core.Security;
using GST.Core.FWK.DataAccess;
using System.Web.UI;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {
        #region Recibe de landetix

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/ClientPayTrans")]
        [HttpPost]
        public ResponseHelper ClientPayTrans(JObject jsonData)
        {
            // The client lookup, the balance and the movement all go through this one DataServer,
            // so the transaction begun below covers every write.
            DataServer oDataServer = new MsSQLServer(DataAccess.DSN);
            string UserString = ((dynamic)jsonData).UserName.Value;
            string PassString = ((dynamic)jsonData).Password.Value;
            string AmountString = ((dynamic)jsonData).Amount.Value;


            ResponseHelper oRes = new ResponseHelper();

            GST.Core.Security.Client oClient;

            ClientOptions _Options;



            try
            {
                oClient = GST.Core.Security.Client.LoadClientUserName(UserString, oDataServer);
                _Options = new ClientOptions(oClient.IdClient);
            }
            catch (Exception)
            {
                oRes.ResponseCode = 1;
                oRes.ResponseDesc = "No existe el cliente";

                return oRes;
            }

            // The checks run in a fixed order, and the first one that fails decides the answer: 3
            // for a wrong password, 4 when withdrawals are not allowed, 5 for a bad or too-small
            // amount. Code 4 is also returned for a failed transaction below, so only ResponseDesc
            // tells the two apart.
            if (oClient.PassOk(((dynamic)jsonData).Password.Value) == false)
            {
                oRes.ResponseCode = 3;
                oRes.ResponseDesc = "Clave Erronea";

                return oRes;
            }
            else if (_Options.CanCollect == false)
            {
                oRes.ResponseCode = 4;
                oRes.ResponseDesc = "El usuario no tiene autorizado realizar retiros.";
                return oRes;
            }
            else if (!decimal.TryParse(AmountString, NumberStyles.Number, new CultureInfo("eu-ES"), out decimal AmountValue) || AmountValue <= 0)
            {
                oRes.ResponseCode = 5;
                oRes.ResponseDesc = "El monto a retirar no es valido.";
                return oRes;
            }
            else if (Convert.ToDecimal(AmountString, new CultureInfo("eu-ES")) < GST.Core.CasinoOnline.Configure.MinAmountPay)
            {
                oRes.ResponseCode = 5;
                oRes.ResponseDesc = "El monto minimo a retirar " + GST.Core.CasinoOnline.Configure.MinAmountPay.ToString() + " Pesos.";
                return oRes;
            }
            else
            {
                // From here every path must end the transaction: each early return aborts it,
                // success commits it, and the catch aborts it.
                oDataServer.BeginTransaction();

                try
                {
                    var oBalance = GST.Core.CasinoOnline.Balance.Load((short)GST.Core.CasinoOnline.MvtGame.enGame.Casino_Online_Web, oClient.IdClient, oDataServer);

                    // Both checks give code 2: first the whole balance, then the part that is not
                    // blocked. With Amount 1000 and 300 blocked, a request for 800 passes the
                    // first check and fails the second with Saldo Disponible Insuficiente.
                    if (oBalance.Amount < Convert.ToDecimal(AmountString, new CultureInfo("eu-ES")))
                    {
                        oRes.ResponseCode = 2;
                        oRes.ResponseDesc = "Saldo Insuficiente";

                        oDataServer.AbortTransaccion();

                        return oRes;
                    }
                    else if ((oBalance.Amount - oBalance.AmountBloqued) < Convert.ToDecimal(AmountString, new CultureInfo("eu-ES")))
                    {
                        oRes.ResponseCode = 2;
                        oRes.ResponseDesc = "Saldo Disponible Insuficiente";

                        oDataServer.AbortTransaccion();

                        return oRes;
                    }

                    // Balance stores the amount as it was before the debit, because
                    // oBalance.Amount is overwritten further down. 1060 is the operation code that
                    // ClientPayTransCancel requires when it looks the movement up.
                    var oMvtGame = new MvtGame()
                    {
                        Amount = Convert.ToDecimal(AmountString, new CultureInfo("eu-ES")),
                        IdClient = oClient.IdClient,
                        IdCasino = GST.Core.CasinoOnline.Configure.IdCasino,
                        CasinoID = string.Empty,
                        IdOperation = 1060,
                        IdSession = 0,
                        ProviderGameplayId = string.Empty,
                        ProviderSessionId = string.Empty,
                        ProviderTransaccionId = string.Empty,
                        IdMachine = null,
                        Balance = oBalance.Amount
                    };

                    var oMvtGameAccount = new MvtGameAccount()
                    {
                        Provider = string.Empty,
                        Status = MvtGameAccount.enStatus.Pending
                    };

                    // When SegmentationCanPays refuses this client and amount, the withdrawal is
                    // still debited and recorded, only with status PendingForPays. That status
                    // also selects the approval-pending wording of the reply.
                    if (GST.Core.CasinoOnline.Client.SegmentationCanPays(oClient.IdClient, oMvtGame.Amount, oDataServer) == false)
                    {
                        oMvtGameAccount.Status = MvtGameAccount.enStatus.PendingForPays;
                    }

                    // Amount is set to the negated withdrawal, not to a new total, before
                    // UpdateNonBlock; the cancel endpoint passes the positive amount in the same
                    // way to give it back. Any failure here or in Create reaches the catch, which
                    // aborts the transaction.
                    oBalance.Amount = -oMvtGame.Amount;
                    oBalance.TSMvt = DateTime.Now;
                    oBalance.UpdateNonBlock(oDataServer);

                    oMvtGame.oMvtGameAccount = oMvtGameAccount;
                    oMvtGame.Create(oDataServer);

                    oDataServer.EndTransaction();

                    var msg = string.Empty;
                    if (oMvtGameAccount.Status == MvtGameAccount.enStatus.PendingForPays)
                    {
                        msg = @"Su solicitud se encuentra pendiente de aprobación.";
                    }
                    else
                    {
                        msg = @"Su Solicitud se realizó con éxito.";
                    }

                    msg += " El código de retiro es " + oMvtGame.NoMvtGame.ToString() + ".";

                    // El retiro ya está confirmado: una falla de la nota o del mail no lo informa como error.
                    try
                    {
                        GST.Core.CasinoOnline.ClientNotes.Insert(oClient.IdClient, msg, GST.Core.CasinoOnline.Configure.UserCreate);

                        SendMail(oClient.ContactDate.Email, @"Solicitud de Retiro", msg);
                    }
                    catch { }


                    oRes.ResponseCode = 0;
                    oRes.ResponseDesc = msg;

                    return oRes;
                }
                catch (Exception ex)
                {
                    // Any exception between BeginTransaction and EndTransaction ends here and
                    // gives code 4. The note and mail failures never get here, because they are
                    // caught on their own.
                    oRes.ResponseCode = 4;
                    oRes.ResponseDesc = "Error en transaccion";

                    oDataServer.AbortTransaccion();

                    return oRes;
                }
            }
        }
        #endregion
    }

}
