/*
 * Handles a Mercado Pago deposit request. It reads the client id, amount and optional bonus code
 * from the JSON body, and rejects the request on a bad bonus, an unknown client or missing deposit
 * rights. It then works out the net amount after the first tax of the DepositOL operation. One
 * database transaction records a teller movement with its items and a game movement whose account
 * entry stays Pending and points at that teller movement. Only after that commit is the
 * five-argument MercadoPagoCreatePreference overload called, using the same DataServer.
 * ResponseCode 0 means the preference was started, 1 means a missing client or a persistence or
 * preference error, and 2 means a rule rejection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using GST.Core.CasinoOnline;
using GST.Core.Teller;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GST.Core.Security;
using System.IO;
using System.Net.Http.Headers;
using System.Web.Http.Cors;


namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {
        
        
        [HttpPost]
        async public Task<ResponseMPHelper> MercadoPagoCreatePreference([FromBody] JObject jsonData)
        {
            // IdClient must be present and convertible to long; a missing property or a
            // non-numeric value throws before any try block, so it never becomes a ResponseCode.
            long iIdClient = Convert.ToInt64(((dynamic)jsonData).IdClient.Value);
            // A string amount is parsed with the eu-ES culture, where the comma is the decimal
            // separator, so "150,75" becomes 150.75; a JSON number is converted directly.
            decimal pAmount = Convert.ToDecimal(((dynamic)jsonData).Amount.Value, new CultureInfo("eu-ES"));
            ResponseMPHelper responseMP = new ResponseMPHelper();
            

            // This single connection object is passed to every later load and create call and
            // carries the transaction opened below.
            DataServer oDataAccess = new MsSQLServer(DataAccess.DSN);

            GST.Core.Security.Client oClient = new GST.Core.Security.Client();

            string sCodBono = string.Empty;
            // Any exception in this block is swallowed and bonus validation is skipped; a missing
            // BonusCode leaves sCodBono empty, while a JSON null leaves it null for the preference
            // call. Only a non-blank code that ValidateActiveBono rejects stops the request, with
            // code 2.
            try
            {
                sCodBono = (string)((dynamic)jsonData).BonusCode.Value;
                if (sCodBono.Trim() != string.Empty)
                {
                    if (!this.ValidateActiveBono(sCodBono))
                    {
                        responseMP.ResponseCode = 2;
                        responseMP.ResponseDesc = "Bóno inválido";
                        return responseMP;
                    }
                }

            }
            catch { }
            try {
                // Only ClientNotExistException is mapped to code 1; any other failure while
                // loading the client propagates out of the action.
                oClient = GST.Core.Security.Client.LoadClientByID(iIdClient, oDataAccess);
            }              
            catch (GST.Core.Security.Exceptions.ClientNotExistException) {
                responseMP.ResponseCode = 1;
                responseMP.ResponseDesc = "No existe el Cliente";
                return responseMP;
            }

            // Both flags must be true: CanDeposit is checked first, then CanDepositCC for
            // electronic deposits, and each failure returns code 2 with its own message.
            ClientOptions oCClientOption = new ClientOptions();
            oCClientOption.Load(oClient.IdClient, oDataAccess);
            if(!oCClientOption.CanDeposit)
            {
                responseMP.ResponseCode = 2;
                responseMP.ResponseDesc = "No tiene permitido realizar Depósitos";
                return responseMP;
            }
            if (!oCClientOption.CanDepositCC)
            {
                responseMP.ResponseCode = 2;
                responseMP.ResponseDesc = "No tiene permitido realizar Depósitos Electrónicos";
                return responseMP;
            }
            try
            {
                // SegmentationCanSale signals a refusal by throwing; its exception message is
                // returned as ResponseDesc with code 2.
                GST.Core.CasinoOnline.Client.SegmentationCanSale(oClient.IdClient, pAmount, oDataAccess);
            }
            catch (Exception e)
            {
                responseMP.ResponseCode = 2;
                responseMP.ResponseDesc = e.Message;
                return responseMP;
            }

            // Loads the DepositOL operation definition, whose Sign, LValues and LMeansPayment
            // drive the teller movement items built below.
            TypeOperation oTOperation = new TypeOperation(Convert.ToInt16(TypeOperation.enOperation.DepositOL), true);
            decimal buy = 0;
            decimal tax = 0;
            decimal taxBase = 0;
            List<GST.Core.Teller.Tax> LTax = new List<GST.Core.Teller.Tax>();
            try
            {
                // Only the first tax of the operation is applied, with its percentage divided by
                // 100 as the rate, and CalcTaxBuy fills taxBase, buy and tax by reference. With no
                // taxes, the whole amount becomes buy and tax stays 0.
                LTax = Tax.LoadTaxesByOperation(oTOperation.IdOperation);
                if (LTax.Count > 0)
                {
                    Tax.CalcTaxBuy(pAmount, LTax[0].Percentage / 100, ref taxBase, ref buy, ref tax);
                }
                else
                {
                    buy = pAmount;
                }

            }
            catch (Exception e)
            {
                responseMP.ResponseCode = 2;
                responseMP.ResponseDesc = e.Message;
                return responseMP;
            }
            // Declared outside the try so that the persisted game movement can be handed to the
            // preference call after the commit.
            MvtGame oMvtGame;
            try {
                // Everything from here to EndTransaction is one unit: an exception anywhere,
                // including a missing list entry, rolls back both the teller movement and the game
                // movement.
                oDataAccess.BeginTransaction();

                TellerUser oTellerUser = TellerUser.Load(Configure.UserCreate);
                Value oValue = new Value();
                oValue.LoadPrimaryCurrency();
                MvtTeller oMvtTeller = new MvtTeller();
                oMvtTeller.IdTeller = 1;
                oMvtTeller.IdOperation = oTOperation.IdOperation;
                oMvtTeller.UserName = Configure.UserCreate;
                oMvtTeller.DateApplication = Teller_CasinoConfigSiac.DateApplication();
                oMvtTeller.NoTurn = 1;
                // The header amount is the gross request amount with the operation's sign applied;
                // for example, 100 with Sign -1 gives -100.
                oMvtTeller.Amount = pAmount * oTOperation.Sign;
                oMvtTeller.Status = GST.Core.Teller.enStatus.Opened;
                oMvtTeller.Obs = string.Empty;
                oMvtTeller.Sign = (GST.Core.Teller.enSign)oTOperation.Sign;
                oMvtTeller.IdPointSale = oTellerUser.IdPointSale;
                oMvtTeller.IdMeans = 1;
                MvtTellerItem oMvtTItem = new MvtTellerItem();
                // Uses the value of means 1 when the operation defines one, otherwise the
                // operation's first value. If no means has IdMeans 1, Find returns null and the
                // .Value access throws, which the catch below turns into code 1.
                if (oTOperation.LMeansPayment.Find(tv => tv.IdMeans == 1).Value != null)
                {

                    oValue = oTOperation.LMeansPayment.Find(tv => tv.IdMeans == 1).Value;

                }
                else
                {
                    oValue = oTOperation.LValues[0];
                }

                oMvtTItem = new MvtTellerItem();
                oMvtTItem.IdCurrency = oValue.CurrencyType.IdCurrency;
                oMvtTItem.IdValue = oValue.IdValue;
                oMvtTItem.IdTypeValue = oValue.TypeValue.IdTypeValue;
                oMvtTItem.NoMvtTeller = oMvtTeller.NoMvtTeller;
                oMvtTItem.Amount = pAmount;
                oMvtTItem.ValidateInventory = false;
                oMvtTItem.Sign = GST.Core.Teller.enSign.Positive;
                // Convert.ToInt32 on a decimal rounds to the nearest integer, with ties going to
                // even, so an amount of 100 with denomination 3 gives a quantity of 33.
                oMvtTItem.Quantity = System.Convert.ToInt32(pAmount / oValue.Denomination);
                oMvtTeller.LMvtTellerItem.Add(oMvtTItem);
                // The tax line is added only when a tax exists. Its amount and quantity are
                // negated against the first value's sign, so tax 21 with Sign 1 gives -21, and its
                // quantity is divided by the tax value's own denomination.
                if (LTax.Count > 0)
                {
                    oValue = LTax[0].Value;
                    oMvtTItem = new MvtTellerItem();
                    oMvtTItem.IdCurrency = oValue.CurrencyType.IdCurrency;
                    oMvtTItem.IdValue = oValue.IdValue;
                    oMvtTItem.IdTypeValue = oValue.TypeValue.IdTypeValue;
                    oMvtTItem.NoMvtTeller = oMvtTeller.NoMvtTeller;
                    oMvtTItem.Amount = tax * (oTOperation.LValues[0].Sign) * -1;
                    oMvtTItem.ValidateInventory = false;
                    oMvtTItem.Sign = GST.Core.Teller.enSign.Negative;
                    oMvtTItem.Quantity = System.Convert.ToInt32(tax / oValue.Denomination) * oTOperation.LValues[0].Sign * -1;
                    oMvtTeller.LMvtTellerItem.Add(oMvtTItem);
                }
                // The net line always uses the operation's second value with that value's sign, so
                // the operation must define at least two values; with buy 79 and Sign 1, the item
                // amount is 79.
                oMvtTItem = new MvtTellerItem();
                oValue = oTOperation.LValues[1];
                oMvtTItem.IdCurrency = oValue.CurrencyType.IdCurrency;
                oMvtTItem.IdValue = oValue.IdValue;
                oMvtTItem.IdTypeValue = oValue.TypeValue.IdTypeValue;
                oMvtTItem.NoMvtTeller = oMvtTeller.NoMvtTeller;
                oMvtTItem.Sign = (GST.Core.Teller.enSign)oValue.Sign;
                oMvtTItem.Amount = buy * oValue.Sign;
                oMvtTItem.ValidateInventory = false;
                oMvtTItem.Quantity = System.Convert.ToInt32(buy / oValue.Denomination) * oValue.Sign;
                oMvtTeller.LMvtTellerItem.Add(oMvtTItem);


                // The teller movement and its items are written first, so that its NoMvtTeller can
                // be read when the game account entry is linked below.
                oMvtTeller.Create(oDataAccess);



                // The client's current Casino_Online_Web balance is stored on the game movement as
                // the balance at the time of the request.
                Balance oBalance = Balance.Load((short)MvtGame.enGame.Casino_Online_Web, oClient.IdClient, oDataAccess);

                // The game movement carries buy, the amount left after tax, while the teller
                // header carries the gross amount.
                oMvtGame = new MvtGame
                {
                    Balance = oBalance.Amount,
                    Amount = buy,
                    IdClient = oClient.IdClient,
                    IdCasino = oClient.IdCasino,
                    CasinoID = string.Empty,
                    IdOperation = (short)TypeOperation.enOperation.DepositOL,
                    IdSession = 0,
                    ProviderGameplayId = string.Empty,
                    ProviderTransaccionId = string.Empty,
                    IdMachine = null
                };


                // The account entry names Mercado Pago as provider, starts Pending, and links to
                // the teller movement number read after Create.
                oMvtGame.oMvtGameAccount = new MvtGameAccount();
                oMvtGame.oMvtGameAccount.Provider = "Mercado Pago";
                oMvtGame.oMvtGameAccount.Status = MvtGameAccount.enStatus.Pending;
                oMvtGame.oMvtGameAccount.NoMvtTeller = oMvtTeller.NoMvtTeller;

                // Creación del movimiento de juego de la Cuenta del Cliente

                oMvtGame.Create(oDataAccess);

                // Commits both movements; after this point, a failure in the preference call does
                // not undo them.
                oDataAccess.EndTransaction();

            }
            catch {
                // Any failure inside the transaction is reported with the same generic message,
                // and the exception text is not returned.
                oDataAccess.AbortTransaccion();
                responseMP.ResponseCode = 1;
                responseMP.ResponseDesc = "Error de persistencia del movimiento en Cuenta";
                    return responseMP;
            }



            try
            {
            
                // Passes the gross pAmount, not buy, together with the bonus code and the
                // committed game movement.
                responseMP.ResponseMP = await MercadoPagoCreatePreference(oClient, oMvtGame, sCodBono, pAmount, oDataAccess);

            }
            catch {
                responseMP.ResponseCode = 1;
                responseMP.ResponseDesc = "Error en la generación de la Preferencia";
                return responseMP;
            }

            // Reached only when every step, including the preference call, has succeeded.
            responseMP.ResponseCode = 0;
            responseMP.ResponseDesc = "Preferencia de Pago iniciada";
            return responseMP;


        }

    }

}
