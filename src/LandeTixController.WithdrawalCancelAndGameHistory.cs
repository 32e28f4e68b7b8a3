/*
 * Two more endpoints of the controller. One reverses a withdrawal movement made by ClientPayTrans
 * and returns the amount to the balance. The other lists a client's game sessions as display-ready
 * strings. The cancel endpoint authenticates as the withdrawal does, then within one transaction
 * checks that the movement matches, belongs to the caller, is recent enough and has status
 * Realized, before marking it Cancelled and crediting the balance. The history endpoint runs a
 * stored procedure and formats each row, putting zero amounts where columns are null.
 */
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.Security;
using GST.Core.FWK.DataAccess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using Client = GST.Core.Security.Client;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {
        /// <summary>
        /// /ws/api/landetix/ClientPayTransCancel
        /// jsonData = 
        ///  {
        ///    "UserName":"<usuario>",
        ///    "Password":"<clave>",
        ///    "NoMvtGame" : 774
        ///  }
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        [EnableCorsAttribute("*", "*", "*")]
        [Route("api/LandeTix/ClientPayTransCancel")]
        [HttpPost]
        public ResponseHelper ClientPayTransCancel(JObject jsonData)
        {
            DataServer oDataServer = new MsSQLServer(DataAccess.DSN);
            string strUsr = ((dynamic)jsonData).UserName.Value;
            string strPass = ((dynamic)jsonData).Password.Value;
            MvtGame Mvt;
            // Convert.ToString accepts NoMvtGame whether it was sent as a JSON number or as text.
            // Text that is not an integer makes Convert.ToInt32 throw inside the try below, which
            // gives code 4.
            string strNoMvtGame = Convert.ToString(((dynamic)jsonData).NoMvtGame.Value);
            ResponseHelper oResponseHelper = new ResponseHelper();
            Client Cli;
            try
            {
                // Any load failure becomes code 1 and a wrong password becomes code 3, the same
                // codes ClientPayTrans uses.
                Cli = Client.LoadClientUserName(strUsr, oDataServer);
            }
            catch (Exception e)
            {
                oResponseHelper.ResponseCode = 1;
                oResponseHelper.ResponseDesc = "No existe el cliente";
                return oResponseHelper;
            }
            if (!Cli.PassOk(((dynamic)jsonData).Password.Value))
            {
                oResponseHelper.ResponseCode = 3;
                oResponseHelper.ResponseDesc = "Clave Erronea";
                return oResponseHelper;
            }
            
            oDataServer.BeginTransaction();
            try
            {
                
                Mvt = MvtGame.Load(Convert.ToInt32(strNoMvtGame));
                // The loaded movement must have the requested number, belong to the authenticated
                // client and carry operation code 1060, which ClientPayTrans writes. Otherwise the
                // answer is code 2, so another client's movement looks nonexistent.
                if (Mvt.NoMvtGame != Convert.ToInt32(strNoMvtGame) || Mvt.IdClient != Cli.IdClient || Mvt.IdOperation != 1060) {
                    oResponseHelper.ResponseCode = 2;
                    oResponseHelper.ResponseDesc = "Operacion Inexistente";
                    oDataServer.AbortTransaccion();
                    return oResponseHelper;
                }
                // Only movements younger than HourMaxCancelPay hours are cancelled. With 24, a
                // withdrawal made 30 hours ago has a TSMvt earlier than now minus 24 hours and
                // gets code 5.
                if(Mvt.TSMvt<DateTime.Now.AddHours(-Configure.HourMaxCancelPay))
                {
                    oResponseHelper.ResponseCode = 5;
                    oResponseHelper.ResponseDesc = "Operacion en proceso";
                    oDataServer.AbortTransaccion();
                    return oResponseHelper;
                }
                // Only an account status of Realized leads to cancellation. Every other status,
                // Pending and PendingForPays included, gets code 5 with the already-cancelled
                // text.
                if(Mvt.oMvtGameAccount.Status == MvtGameAccount.enStatus.Realized)
                {
                    Mvt.oMvtGameAccount.DateTimeCancel = DateTime.Now;
                    Mvt.oMvtGameAccount.Status = MvtGameAccount.enStatus.Cancelled;
                    // The movement is saved as Cancelled before the balance is credited, both
                    // inside the transaction. Amount carries the positive movement amount, the
                    // counterpart of the negated debit in ClientPayTrans.
                    Mvt.Update(oDataServer);
                    var oBalance = GST.Core.CasinoOnline.Balance.Load((short)MvtGame.enGame.Casino_Online_Web, Mvt.IdClient, oDataServer);
                    oBalance.Amount = Mvt.Amount;
                    oBalance.TSMvt = DateTime.Now;
                    oBalance.UpdateNonBlock(oDataServer);
                }
                else
                {
                    oResponseHelper.ResponseCode = 5;
                    oResponseHelper.ResponseDesc = "Operación ya cancelada";
                    oDataServer.AbortTransaccion();
                    return oResponseHelper;
                }
                oDataServer.EndTransaction();
            }catch
            {
                oResponseHelper.ResponseCode = 4;
                oResponseHelper.ResponseDesc = "Error en transaccion";
                oDataServer.AbortTransaccion();
                return oResponseHelper;
            }
            // This line is reached only after EndTransaction, so code 0 means the cancellation was
            // committed.
            oResponseHelper.ResponseCode = 0;
            oResponseHelper.ResponseDesc = "Pago Cancelado ";
            return oResponseHelper;
        }
        /// <summary>
        ///  jsonData = 
        /// {
        ///     "IdClient":<id>,
        /// }
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        [EnableCorsAttribute("*", "*", "*")]
        [Route("api/LandeTix/ClientMvt")]
        [HttpPost]
        public List<ResponseClientMvt> ClientMvt(JObject jsonData)
        {
            List<ResponseClientMvt> res = new List<ResponseClientMvt>();
            DataServer oDataServer = new MsSQLServer(DataAccess.DSN);
            string strIdClient = Convert.ToString(((dynamic)jsonData).IdClient.Value);
            long idClient;
            // A non-numeric IdClient returns an empty list, the same as a client with no sessions.
            // Only the parsed long is appended to the EXEC text.
            if (!long.TryParse(strIdClient, out idClient))
                return res;
            using (SqlDataReader Reader = oDataServer.GetReaderSQL(" EXEC LANDETIX_ClientMVt2 " + idClient))
            {
                while (Reader.Read())
                {
                    ResponseClientMvt oResponse = new ResponseClientMvt();
                    oResponse.TsMvt = Reader["FechaHora"].ToString();
                    // Duracion is converted to a DateTime and only its time of day is printed, so
                    // a value at 01:05:30 shows as "01:05:30".
                    oResponse.Duration = string.Format("{0:HH:mm:ss}", Convert.ToDateTime(Reader["Duracion"]));
                    oResponse.Manufacturer = Reader["Fabricante"].ToString();
                    oResponse.Game = Reader["Juego"].ToString();
                    // Money columns get grouping and two decimals in the server's current culture;
                    // under an English culture, 1234.5 gives " $ 1,234.50". A null column gives "
                    // $ 0.00".
                    oResponse.Bet = Reader["Apuesta"] == DBNull.Value ? " $ 0.00" : string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(Reader["Apuesta"]));
                    oResponse.Paid = Reader["Pago"] == DBNull.Value ? " $ 0.00" : string.Format(" $ {0:#,##0.00}",Convert.ToDecimal(Reader["Pago"]));
                    oResponse.GamesPlayed = Reader["Partidas"] == DBNull.Value ? "0" : string.Format("{0}", Convert.ToDecimal(Reader["Partidas"]));
                    
                    // Amount is the net result, Pago minus Apuesta: a bet of 100 paid 150 gives "
                    // $ 50.00", and a loss shows a minus sign. It falls back to " $ 0.00" when
                    // either column is null, even if the other has a value.
                    oResponse.Amount = Reader["Apuesta"] == DBNull.Value || Reader["Pago"] == DBNull.Value ? " $ 0.00" : string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(Reader["Pago"]) - Convert.ToDecimal(Reader["Apuesta"]));
                    oResponse.InitBalance = Reader["InitBalance"] == DBNull.Value ? " $ 0.00" : string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(Reader["InitBalance"]));
                    oResponse.EndBalance = Reader["EndBalance"] == DBNull.Value ? " $ 0.00" : string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(Reader["EndBalance"]));
                    res.Add(oResponse);
                }
            }
            return res;
        }

    }

   
}
