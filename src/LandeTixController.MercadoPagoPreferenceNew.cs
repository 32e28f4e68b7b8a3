/*
 * Starts a Mercado Pago deposit under the Accounting_DepositMP operation. The input checks come
 * first: bonus code, client existence, deposit flags and segmentation limits. The tax split of the
 * amount follows, and both movements are persisted in one transaction. The teller movement is
 * recorded with status Original and its items, and the game movement's account entry is marked
 * inProcess and tied to the teller movement number. Once that transaction commits,
 * MercadoPagoCreatePreferenceNew builds the payment preference with the same DataServer, and its
 * result is returned inside a ResponseMPHelper with ResponseCode 0, 1 or 2.
 */
using System;
using System.Collections.Generic;
using GST.Core.FWK.DataAccess;
using GST.Core.CasinoOnline;
using GST.Core.AccessControl;
using GST.Core.Teller;
using GST.Core.Security;
using System.Web.Http.Cors;
using GST.Core.Security.Exceptions;
using System.Web.Http;
using MercadoPago.Resource.Preference;
using System.Web.UI;
using GST.Library;
using System.IO;
using System.Web;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {
        /// <summary>
        /// With no HTTP verb attribute, Web API's naming convention maps this public action to POST
        /// because its name starts with Post, and the JObject parameter is bound from the request
        /// body.
        /// </summary>
        async public Task<ResponseMPHelper> PostMercadoPagoCreatePreference(JObject jsonData)
        {

            // A missing or non-numeric IdClient throws here, outside every try block, so the error
            // leaves the action instead of returning a ResponseCode.
            long IdClient = Convert.ToInt64(((dynamic)jsonData).IdClient.Value);

            // The eu-ES culture reads a comma as the decimal mark in string amounts, so "50,25"
            // becomes 50.25.
            decimal Amount = Convert.ToDecimal(((dynamic)jsonData).Amount.Value, new CultureInfo("eu-ES"));
            ResponseMPHelper oResponse = new ResponseMPHelper();
            // The same DataServer is used for every load, the transaction and the preference call,
            // so they all share one connection.
            GST.Core.AccessControl.DataServer DS = new MsSQLServer(GST.Core.FWK.DataAccess.DataAccess.DSN);

            GST.Core.Security.Client Client = new GST.Core.Security.Client();

            var BonusCode = string.Empty;
            // Errors in this block are ignored: an absent BonusCode keeps the empty string, a JSON
            // null makes Trim throw and skips validation, and only a non-blank code that fails
            // ValidateActiveBono ends the request with code 2.
            try { 
                BonusCode = ((dynamic)jsonData).BonusCode.Value;
                if (BonusCode.Trim() != string.Empty)
                {
                    if (!(ValidateActiveBono(BonusCode)))
                    {
                        oResponse.ResponseCode = 2;
                        oResponse.ResponseDesc = "Bóno inválido";
                        return oResponse;
                    }
                }
                
            } catch { }
            

            try
            {
                // A nonexistent client is answered with code 1; other exceptions from
                // LoadClientByID are not caught.
                Client = GST.Core.Security.Client.LoadClientByID(IdClient, DS);
            }
            catch (ClientNotExistException)
            {
                oResponse.ResponseCode = 1;
                oResponse.ResponseDesc = "No existe el Cliente";
                return oResponse;
            }

            GST.Core.CasinoOnline.ClientOptions oClientOptions = new GST.Core.CasinoOnline.ClientOptions();

            // The options are loaded per client, and both CanDeposit and CanDepositCC must hold,
            // each refusal returning code 2.
            oClientOptions.Load(Client.IdClient, DS);

            if (!oClientOptions.CanDeposit)
            {
                oResponse.ResponseCode = 2;
                oResponse.ResponseDesc = "No tiene permitido realizar Depósitos";
                return oResponse;
            }

            if (!oClientOptions.CanDepositCC)
            {
                oResponse.ResponseCode = 2;
                oResponse.ResponseDesc = "No tiene permitido realizar Depósitos Electrónicos";
                return oResponse;
            }


            try
            {
                // A refusal from SegmentationCanSale arrives as an exception, whose message
                // becomes the response description.
                GST.Core.CasinoOnline.Client.SegmentationCanSale(Client.IdClient, Amount, DS);
            }
            catch (Exception ex) {
                oResponse.ResponseCode = 2;
                oResponse.ResponseDesc = ex.Message;
                return oResponse;
            }
            
            // The Accounting_DepositMP operation supplies the sign, means of payment and value
            // list used to build the teller items.
            GST.Core.Teller.TypeOperation oTypeOperation = new TypeOperation(Convert.ToInt16(TypeOperation.enOperation.Accounting_DepositMP), true);
            decimal Amounttax = 0.0M;
            decimal TaxAmountpoint = 0.0M;
            decimal realamount = 0.0M;
            List<GST.Core.Teller.Tax> Ltaxes = new List<GST.Core.Teller.Tax>();

            try
            {
                // Only the first tax is used; CalcTaxBuy receives its percentage divided by 100
                // and writes TaxAmountpoint, realamount and Amounttax. Without taxes, realamount
                // equals Amount and Amounttax stays 0.
                Ltaxes = GST.Core.Teller.Tax.LoadTaxesByOperation(oTypeOperation.IdOperation);
                if (Ltaxes.Count > 0)
                    GST.Core.Teller.Tax.CalcTaxBuy(Amount, Ltaxes[0].Percentage / 100, ref TaxAmountpoint, ref realamount, ref Amounttax);
                else
                    realamount = Amount;
            }
            catch (Exception e)
            {
                oResponse.ResponseCode = 2;
                oResponse.ResponseDesc = e.Message;
                return oResponse;
            }

            // Kept outside the transaction block so the committed game movement is available to
            // MercadoPagoCreatePreferenceNew.
            GST.Core.CasinoOnline.MvtGame MvtGame = null;

            try
            {
                // From here to EndTransaction, any exception aborts the transaction, so neither
                // movement is kept.
                DS.BeginTransaction();

                var TellerUser = GST.Core.Teller.TellerUser.Load(Configure.UserCreate);
                GST.Core.Teller.Value oValue = new GST.Core.Teller.Value();
                oValue.LoadPrimaryCurrency();

                var MvtTeller = new MvtTeller();
                MvtTeller.IdTeller = 1;
                MvtTeller.IdOperation = oTypeOperation.IdOperation;
                MvtTeller.UserName = Configure.UserCreate;
                MvtTeller.DateApplication = GST.Core.Security.Teller_CasinoConfigSiac.DateApplication();
                MvtTeller.NoTurn = 1;
                // The header keeps the gross amount signed by the operation; for example, Amount
                // 200 with Sign 1 gives 200.
                MvtTeller.Amount = Amount * oTypeOperation.Sign;
                MvtTeller.Status = GST.Core.Teller.enStatus.Original;
                MvtTeller.Obs = string.Empty;
                MvtTeller.Sign = (GST.Core.Teller.enSign)oTypeOperation.Sign;
                MvtTeller.IdPointSale = TellerUser.IdPointSale;
                MvtTeller.IdMeans = 1;

                MvtTellerItem MTItem = new MvtTellerItem();

                // Means 1 supplies the value when present, otherwise the first operation value is
                // used; when no means has IdMeans 1, Find returns null, the .Value read throws,
                // and the request ends with code 1.
                if (oTypeOperation.LMeansPayment.Find(x => x.IdMeans == 1).Value != null) { 
                    oValue = oTypeOperation.LMeansPayment.Find(x => x.IdMeans == 1).Value;
                } else { 
                    oValue = oTypeOperation.LValues[0];
                }

                MTItem = new MvtTellerItem();
                MTItem.IdCurrency = oValue.CurrencyType.IdCurrency;
                MTItem.IdValue = oValue.IdValue;
                MTItem.IdTypeValue = oValue.TypeValue.IdTypeValue;
                MTItem.NoMvtTeller = MvtTeller.NoMvtTeller;
                MTItem.Amount = Amount;
                MTItem.ValidateInventory = false;
                MTItem.Sign = GST.Core.Teller.enSign.Positive;
                // Quantity is the amount divided by the value's denomination, rounded by
                // Convert.ToInt32 to the nearest integer with ties to even; 200 over 50 gives 4.
                MTItem.Quantity = Convert.ToInt32(Amount / oValue.Denomination);
                MvtTeller.LMvtTellerItem.Add(MTItem);

                // With a tax, a negative line is added using the tax's own value: Amounttax 10 and
                // first-value Sign 1 give an amount of -10 and, with denomination 1, a quantity of
                // -10.
                if (Ltaxes.Count > 0)
                {
                    oValue = Ltaxes[0].Value;
                    MTItem = new MvtTellerItem();
                    MTItem.IdCurrency = oValue.CurrencyType.IdCurrency;
                    MTItem.IdValue = oValue.IdValue;
                    MTItem.IdTypeValue = oValue.TypeValue.IdTypeValue;
                    MTItem.NoMvtTeller = MvtTeller.NoMvtTeller;
                    MTItem.Amount = Amounttax * oTypeOperation.LValues[0].Sign * -1;
                    MTItem.ValidateInventory = false;
                    MTItem.Sign = GST.Core.Teller.enSign.Negative;
                    MTItem.Quantity = Convert.ToInt32(Amounttax / oValue.Denomination) * oTypeOperation.LValues[0].Sign * -1;
                    MvtTeller.LMvtTellerItem.Add(MTItem);
                }

                // The final line is built from LValues[1], which must exist, signed by that value;
                // realamount 190 with Sign 1 gives 190.
                MTItem = new MvtTellerItem();

                oValue = oTypeOperation.LValues[1];
                MTItem.IdCurrency = oValue.CurrencyType.IdCurrency;
                MTItem.IdValue = oValue.IdValue;
                MTItem.IdTypeValue = oValue.TypeValue.IdTypeValue;
                MTItem.NoMvtTeller = MvtTeller.NoMvtTeller;
                MTItem.Sign = (GST.Core.Teller.enSign)(oValue.Sign);
                MTItem.Amount = realamount * oValue.Sign;
                MTItem.ValidateInventory = false;
                MTItem.Quantity = Convert.ToInt32(realamount / oValue.Denomination) * oValue.Sign;
                MvtTeller.LMvtTellerItem.Add(MTItem);

                // Creating the teller movement first lets its NoMvtTeller be copied onto the game
                // account entry below.
                MvtTeller.Create(DS);

                // The client's Casino_Online_Web balance at this moment is recorded on the new
                // game movement.
                var oBalance = GST.Core.CasinoOnline.Balance.Load((short)GST.Core.CasinoOnline.MvtGame.enGame.Casino_Online_Web, Client.IdClient, DS);
                // The game movement's Amount is realamount, the net after tax, not the gross
                // Amount from the request.
                MvtGame = new GST.Core.CasinoOnline.MvtGame
                {
                    Balance = oBalance.Amount,
                    Amount = realamount,
                    IdClient = Client.IdClient,
                    IdCasino = Client.IdCasino,
                    CasinoID = string.Empty,
                    IdOperation = (short)TypeOperation.enOperation.Accounting_DepositMP,
                    IdSession = 0,
                    ProviderGameplayId = string.Empty,
                    ProviderTransaccionId = string.Empty,
                    IdMachine = null
                };


                // The account entry records Mercado Pago as provider with status inProcess and
                // references the teller movement.
                MvtGame.oMvtGameAccount = new GST.Core.CasinoOnline.MvtGameAccount();
                MvtGame.oMvtGameAccount.Provider = "Mercado Pago";
                MvtGame.oMvtGameAccount.Status = GST.Core.CasinoOnline.MvtGameAccount.enStatus.inProcess;
                MvtGame.oMvtGameAccount.NoMvtTeller = MvtTeller.NoMvtTeller;
                MvtGame.Create(DS);

                // After this commit, the movements stay stored even if the preference call fails.
                DS.EndTransaction();
            }
            catch (Exception ex)
            {
                // Every persistence failure returns the same code 1 message; the caught
                // exception's details are not passed on.
                DS.AbortTransaccion();
                oResponse.ResponseCode = 1;
                oResponse.ResponseDesc = "Error de persistencia del movimiento en Cuenta";
                return oResponse;
            }

            try { 
                // The gross Amount is passed, along with the possibly empty bonus code and the
                // stored game movement.
                oResponse.ResponseMP = await MercadoPagoCreatePreferenceNew(Client, MvtGame, BonusCode, Amount, DS);
            }
            catch (Exception ex)
            {
                oResponse.ResponseCode = 1;
                oResponse.ResponseDesc = "Error en la generación de la Preferencia";
                return oResponse;
            }

            // Code 0 is set only after the preference has been returned without an exception.
            oResponse.ResponseCode = 0;
            oResponse.ResponseDesc = "Preferencia de Pago iniciada";
            return oResponse;

        }      

    }

}
