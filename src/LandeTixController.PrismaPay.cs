/*
 * Charges a card deposit through the Prisma gateway and credits the client's online casino
 * balance. The request is first checked against the client's segmentation limit, deposit
 * permissions and third-party card options, and an eligible first-deposit or code bonus is
 * selected. The card data is then exchanged for a token at /tokens using the public key. A pending
 * movement is created so that its number can serve as the site transaction id, and the payment is
 * posted to /payments using the private key. Depending on the gateway's reply, the movement is
 * either marked authorised, with the balance update and any bonus written in one transaction, or
 * marked as an error with a readable reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Http;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GST.Core.CasinoOnline; 
using GST.Core.AccessControl; 
using GST.Core.Teller;
using GST.Core.Security;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {

        /// <summary>
        /// Result codes are 0 for an approved payment; 1 for an unknown client, a tokenisation
        /// failure, a declined payment or a failure reading the payment reply; and 2 for policy
        /// rejections, gateway validation errors or a failure while recording an approved or
        /// declined result.
        /// </summary>
        [Route("api/LandeTix/PrismaPay"), HttpPost]
        public ResponseHelper PrismaPay(JObject jsonData)
        {
            ResponseHelper oResponse = new ResponseHelper();
            DataServer dserver = new MsSQLServer(GST.Core.FWK.DataAccess.DataAccess.DSN);
            dynamic data = jsonData;

            // IdClient, Amount and every card field are required. A missing one throws from the
            // dynamic access, and nothing in this method catches that exception.
            long idclient = Convert.ToInt64(data.IdClient.Value);

            // The amount is parsed with eu-ES rules, where the comma is the decimal separator, and
            // converted to whole cents with truncation. For example, "150,759" becomes 15075.
            // Every later use divides by 100 to get back to currency units.
            int amount = (int)(Convert.ToDecimal(data.Amount.Value, new System.Globalization.CultureInfo("eu-ES")) * 100); 
            string cardnumber = data.card_number.Value;
            string cardmonth = data.card_expiration_month.Value;
            string cardyear = data.card_expiration_year.Value;
            string cardsecuritycode = data.security_code.Value;
            string cardholder = data.card_holder_name.Value;
            string dnitype = data.dni_type.Value;
            string dninumber = data.dni_number.Value;

            // Only the exact string "1" means debit. Any other value, including "true" or "0", is
            // treated as credit for the third-party check, the payment method and the movement's
            // operation.
            string cardisdebit = data.card_is_debit.Value;
            string BonusCode = string.Empty;
            GST.Core.CasinoOnline.Bonus oBonus = null;

            try
            {
                // BonusCode is optional. When it is absent, the lookup throws, the exception is
                // swallowed and the code stays empty.
                BonusCode = data.BonusCode.Value;
            }catch { }
            

            // All bonuses are loaded once and filtered in memory by the two searches below.
            List<GST.Core.CasinoOnline.Bonus> bonus = GST.Core.CasinoOnline.Bonus.LoadAll();
            // A one-digit month is left-padded, so "7" becomes "07". The year is sent exactly as
            // received.
            cardmonth = cardmonth.Length == 1 ? "0" + cardmonth : cardmonth;

           

            GST.Core.Security.Client oClient;
           
            try
            {
                // A failed load is reported as code 1. At this point nothing has been written and
                // no transaction exists.
                oClient = GST.Core.Security.Client.LoadClientByID(idclient, dserver);
            }
            catch (Exception ex)
            {
                oResponse.ResponseCode = 1;
                oResponse.ResponseDesc = "No existe el Cliente";
                return oResponse;
            }

            try
            {
                // SegmentationCanSale reports a refusal by throwing, and its message is returned
                // verbatim with code 2. It receives the amount in currency units, so 15075 cents
                // becomes 150.75.
                GST.Core.CasinoOnline.Client.SegmentationCanSale(oClient.IdClient, Convert.ToDecimal(amount) / 100, dserver);
            }
            catch (Exception ex)
            {
                oResponse.ResponseCode = 2;
                oResponse.ResponseDesc = ex.Message;
                return oResponse;
            }

            GST.Core.CasinoOnline.ClientOptions clientopt = new GST.Core.CasinoOnline.ClientOptions();
            clientopt.Load(oClient.IdClient, dserver);

            // If the client's document number differs from the DNI sent with the card, the card is
            // treated as someone else's. It is then allowed only when the option matching the card
            // kind, debit or credit, is enabled.
            if (oClient.DocumentNumber  != dninumber)
            {
                if (cardisdebit == "1" & !clientopt.ThirdPartyDebitCard)
                {
                    oResponse.ResponseCode = 2;
                    oResponse.ResponseDesc = "No puede usar una tarjeta de otra persona";
                    return oResponse;
                }
                else if(cardisdebit != "1" & !clientopt.ThirdPartyCreditCard)
                {
                    oResponse.ResponseCode = 2;
                    oResponse.ResponseDesc = "No puede usar una tarjeta de otra persona";
                    return oResponse;
                }
            }

            // The general deposit flag and the electronic deposit flag must both be set. They are
            // checked after the third-party test, so a client failing both sees the card message
            // first.
            if (!clientopt.CanDeposit)
            {
                oResponse.ResponseCode = 2;
                oResponse.ResponseDesc = "No tiene permitido realizar Depósitos";
                return oResponse;
            }

            
            if (!clientopt.CanDepositCC)
            {
                oResponse.ResponseCode = 2;
                oResponse.ResponseDesc = "No tiene permitido realizar Depósitos Electrónicos";
                return oResponse;
            }



            // The first-deposit bonus is considered only while the client has no previous charges.
            // Find returns the first Active FirstDeposit bonus whose assignment window includes
            // the current time, with both ends inclusive, or null if none matches.
            if (!GST.Core.CasinoOnline.Client.HasCharges(oClient.IdClient))
            {
                oBonus =  bonus.Find(delegate (GST.Core.CasinoOnline.Bonus x)
                        {
                            if (x.Type.Equals(GST.Core.CasinoOnline.Bonus.enType.FirstDeposit))
                            {
                                if (x.Status.Equals(GST.Core.CasinoOnline.Bonus.enStatus.Activo))
                                {

                                    if (x.AssignStartDate <= DateTime.Now)
                                    {
                                        return x.AssignEndDate >= DateTime.Now;
                                    }
                                }
                            }
                            return false;
                        });
            }

            // A code bonus is the fallback, searched only when no first-deposit bonus was chosen
            // and a code was supplied. It must be an Active BonusCode bonus whose code matches
            // exactly and case-sensitively; its assignment dates are not checked.
            if (oBonus == null && BonusCode != string.Empty)
            {
                oBonus = bonus.Find(delegate (GST.Core.CasinoOnline.Bonus x)
                {
                    if (x.Type.Equals(GST.Core.CasinoOnline.Bonus.enType.BonusCode))
                    {
                        if (x.Status.Equals(GST.Core.CasinoOnline.Bonus.enStatus.Activo))
                        {
                            return x.BonusCode == BonusCode;
                        }
                    }
                    return false;
                });

            }      



            HttpWebResponse response = null;
            // Step one tokenises the card, authenticating with the public API key.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Configure.PrismaUrl + "/tokens");
            request.ContentType = "application/json";
            request.Method = "POST";

            request.Headers["apikey"] = Configure.PrismaApikeyPublic;
            request.Headers["Cache-Control"] = "no-cache";

           
            // Write JSON body
            using (StreamWriter sw = new StreamWriter(request.GetRequestStream()))
            {
                // Doubled braces survive string.Format as literal JSON braces. Placeholders {0} to
                // {6} take, in order, the card number, month, year, security code, holder name,
                // document type and document number.
                string tokenData =
                              @"{{""card_number"":""{0}"", 
                              ""card_expiration_month"":""{1}"",
                              ""card_expiration_year"":""{2}"",
                              ""security_code"":""{3}"",
                              ""card_holder_name"":""{4}"",
                              ""card_holder_birthday"":""01011970"",
                              ""card_holder_door_number"":348,
                              ""card_holder_identification"":{{
                                    ""type"":""{5}"",
                                    ""number"":""{6}""
                                    }},
                              ""fraud_detection"":{{
                                    ""device_unique_identifier"":""12345""
                                    }}
                              }}";
                // The logged copy replaces the card number and security code with asterisks. The
                // request body is formatted separately with the real values.
                Logger.AddLogPrisma(string.Format(tokenData, "****", cardmonth, cardyear, "***", cardholder, dnitype, dninumber));
                tokenData = string.Format(tokenData, cardnumber, cardmonth, cardyear, cardsecuritycode, cardholder, dnitype, dninumber);
                sw.Write(tokenData);
                sw.Flush();
                sw.Close();
            }
            string responseContent;


            try
            {
                // A failed tokenisation call is swallowed and leaves response null. The read below
                // then throws, and the catch turns that into code 1 with a generic message; no
                // movement exists yet on this path.
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch { }

                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    responseContent = sr.ReadToEnd();
                }

            }
            catch (Exception ex)
            {
                oResponse.ResponseCode = 1;
                oResponse.ResponseDesc = ex.ToString();


                oResponse.ResponseDesc = "Error al procesar el pago";
                return oResponse;
            }
           

            // The token reply supplies the id and bin for the payment body. Its JSON text also
            // starts requestTransaccion, which later receives the payment reply and is stored in
            // the movement's Obs.
            dynamic dataToken = JsonConvert.DeserializeObject(responseContent);
            string requestTransaccion = "{ \"RequestToken\": " + dataToken;
            Logger.AddLogPrisma(dataToken.ToString());

            int paymentmethodid = 1;

            

            // payment_method_id is chosen from the card number prefix and the debit flag, and
            // unmatched prefixes keep 1. For example, a number starting with "52" gives 105 when
            // card_is_debit is "1" and 104 otherwise; 501105 gives 30 for both kinds. Reaching the
            // six-digit checks requires at least six digits, or Substring throws uncaught.
            if (cardnumber.Substring(0, 1) == "4")
            {
                paymentmethodid = cardisdebit == "1" ? 31 : 1;
            }
            else if (cardnumber.Substring(0, 2) == "34" | cardnumber.Substring(0, 2) == "37")
            {
                paymentmethodid = cardisdebit == "1" ? 0 : 65;
            }
            else if (cardnumber.Substring(0, 2) == "36")
            {
                paymentmethodid = cardisdebit == "1" ? 0 : 8;
            }
            else if (cardnumber.Substring(0, 2) == "51" | cardnumber.Substring(0, 2) == "52" | cardnumber.Substring(0, 2) == "53" | cardnumber.Substring(0, 2) == "54" | cardnumber.Substring(0, 2) == "55")
            {
                paymentmethodid = cardisdebit == "1" ? 105 : 104;
            }
            else if (cardnumber.Substring(0, 3) == "604" || cardnumber.Substring(0, 6) == "589657")
            {
                paymentmethodid = cardisdebit == "1" ? 108 : 63;
            }
            else if (cardnumber.Substring(0, 6) == "501105")
            {
                paymentmethodid = 30;
            }




            //Creo movimiento
            GST.Core.CasinoOnline.Balance oBalance = GST.Core.CasinoOnline.Balance.Load((Int16)GST.Core.CasinoOnline.MvtGame.enGame.Casino_Online_Web, oClient.IdClient, dserver);

            // The movement is created with status Iniciado before the charge. Balance holds the
            // balance before the deposit, and IdOperation records whether the card is debit or
            // credit.
            GST.Core.CasinoOnline.MvtGame oMvt = new GST.Core.CasinoOnline.MvtGame();
            oMvt.Balance = oBalance.Amount;
            oMvt.Amount = Convert.ToDecimal(amount) / 100;
            oMvt.IdClient = oClient.IdClient;
            oMvt.IdCasino = oClient.IdCasino;
            oMvt.CasinoID = "";
            oMvt.IdOperation = cardisdebit == "1" ? (short)GST.Core.CasinoOnline.MvtGame.enOperation.DepTarjDeb : (short)GST.Core.CasinoOnline.MvtGame.enOperation.DepTarjCre;
            oMvt.IdSession = 0;
            oMvt.ProviderGameplayId = "";
            oMvt.ProviderTransaccionId = "";
            oMvt.IdMachine = null;

            oMvt.oMvtGameAccount = new GST.Core.CasinoOnline.MvtGameAccount();

            oMvt.oMvtGameAccount.Provider = "Prisma";
            oMvt.oMvtGameAccount.Status = GST.Core.CasinoOnline.MvtGameAccount.enStatus.Iniciado;

            // Create must run before the payment body is built, because oMvt.NoMvtGame is read
            // there. The movement is written outside the transaction opened later, so it remains
            // even when the charge fails.
            oMvt.Create(dserver);


            // Step two charges the token, authenticating with the private API key.
            request = (HttpWebRequest)WebRequest.Create(Configure.PrismaUrl + "/payments");
            request.ContentType = "application/json";
            request.Method = "POST";
           

            request.Headers["apikey"] = Configure.PrismaApikeyPrivate;
            request.Headers["Cache-Control"] = "no-cache";

            using (StreamWriter sw = new StreamWriter(request.GetRequestStream()))
            {
                // site_transaction_id is "GST" followed by the movement number zero-padded to ten
                // digits, so 4521 becomes "GST0000004521". The amount is sent in cents as an
                // integer, as a single ARS instalment.
                string pagoData = string.Format(@"{{""site_transaction_id"": ""GST{0,10:D10}"",
                                ""token"": ""{1}"",
                                ""payment_method_id"": {4},
                                ""bin"": ""{2}"",
                                ""amount"": {3},
                                ""currency"": ""ARS"",
                                ""installments"": 1,
                                ""description"": """",
                                ""payment_type"": ""single"",
                                ""sub_payments"": []
                              }}", oMvt.NoMvtGame, dataToken.id.Value, dataToken.bin.Value, amount, paymentmethodid);

                Logger.AddLogPrisma(pagoData);
                sw.Write(pagoData);
                sw.Flush();
                sw.Close(); 
            }
            
           

            try
            {


                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException webex)
                {
                    //With the current version of prisma api payment request with invalid card number containt in body 
                    //internal server error message, but webex contain a server responde
                     response = (HttpWebResponse)webex.Response;
                }

               // If the WebException carried no response, as with a connection failure, response
               // is null here. The read then throws into the outer catch, which marks the movement
               // as an error.
               using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    responseContent = sr.ReadToEnd();
                }
                dynamic dataPayment = JsonConvert.DeserializeObject(responseContent);
                // requestTransaccion now has the form {"RequestToken": ..., "RequestPay": ...},
                // with both parsed objects written as JSON text. It is later parsed back to read
                // the card digits.
                requestTransaccion = requestTransaccion + ", \"RequestPay\": " + dataPayment + "}";

                Logger.AddLogPrisma(dataPayment.ToString());

                string strstate = string.Empty;
                string strrequeststate = string.Empty;
                string strerror = string.Empty;

                try
                {
                    strstate = dataPayment.status.Value;
                } catch { }

                // error_type appears only on a rejected request. When it is present, the first
                // validation error's code and param are appended, giving "<error_type> - <code> :
                // <param>", and any missing part is skipped.
                try
                {
                    strerror = dataPayment.error_type.Value;
                    try
                    {
                        strerror += " - " + dataPayment.validation_errors[0].code.Value;
                    }
                    catch { }
                    try
                    {
                        strerror += " : " + dataPayment.validation_errors[0].param.Value;
                    }
                    catch { }
                }
                catch { }

                // On a gateway error, the movement is marked Error, the combined request and reply
                // JSON is saved in Obs, and code 2 is returned. The gateway's reason description
                // is preferred over the composed error text, and the balance is not touched.
                if (strerror != string.Empty)
                {
                    oMvt.oMvtGameAccount.Status = GST.Core.CasinoOnline.MvtGameAccount.enStatus.Error;
                    oMvt.oMvtGameAccount.Obs = requestTransaccion;
                    oMvt.Update(dserver);
                    oResponse.ResponseCode = 2;

                    string strdesc = "";
                    try
                    {
                        strdesc = dataPayment.status_details.error.reason.description.Value;
                    }
                    catch { }
                    if (strdesc != "")
                    {
                        oResponse.ResponseDesc = "PAGO con error : " + strdesc;
                    }
                    else
                    {

                        oResponse.ResponseDesc = "Errror en pago : " + strerror;
                    }

                    return oResponse;

                }

                // The outcome is recorded inside one transaction. Any exception there aborts and
                // returns code 2, while failures while reading the reply reach the outer catch
                // instead.
                try
                {
                    dserver.BeginTransaction();
                    // The gateway's payment id is stored as text. PrismaRefund later puts this
                    // value into the refund URL.
                    oMvt.ProviderTransaccionId = ((int)dataPayment.id.Value).ToString();
                    oMvt.oMvtGameAccount.Provider = "Prisma";

                    oMvt.oMvtGameAccount.Obs = requestTransaccion;

                    dynamic requestData = JsonConvert.DeserializeObject(requestTransaccion);
                    try
                    {
                        // The card number recorded is the token reply's bin followed by its last
                        // four digits. If either field is missing, NroCard is simply left unset.
                        oMvt.oMvtGameAccount.NroCard = requestData.RequestToken.bin.Value + requestData.RequestToken.last_four_digits.Value;
                    }
                    catch { }



                    // Only the status "approved" credits the balance. Every other status is
                    // recorded as an error.
                    if (dataPayment.status.Value == "approved")
                    {
                        //Actualizo Balance
                        oBalance = GST.Core.CasinoOnline.Balance.Load((Int16)GST.Core.CasinoOnline.MvtGame.enGame.Casino_Online_Web, oClient.IdClient, dserver);
                        // The balance is reloaded inside the transaction so that the movement
                        // records the current pre-deposit value. Amount is then given the deposit
                        // amount before Update, in the same way that the refund path passes a
                        // negative amount.
                        oMvt.Balance = oBalance.Amount;
                        oBalance.Amount = Convert.ToDecimal(amount) / 100;
                        oBalance.TSMvt = System.DateTime.Now;
                        oBalance.Update(dserver);

                        

                        oMvt.oMvtGameAccount.Status = GST.Core.CasinoOnline.MvtGameAccount.enStatus.Autorizado;


                        oMvt.Update(dserver);

                        //Doy Bonos
                        if (oBonus != null)
                        {

                            // The bonus is granted on the deposit in currency units. If the bonus
                            // names a positive point of sale and the client has none assigned yet,
                            // the client is attached to it, and a failure of that attachment is
                            // ignored.
                            GST.Core.CasinoOnline.MvtBonus.Create(oBonus.IdBonus, oClient.IdClient, Convert.ToDecimal(amount) / 100, string.Empty);
                            

                            if(!GST.Core.CasinoOnline.ClientPointSale.IsAsigned(oClient.IdClient))
                            {
                                if (oBonus.IdPointSale != null)
                                {
                                    if (oBonus.IdPointSale > 0)
                                    {
                                        try
                                        {
                                            GST.Core.CasinoOnline.ClientPointSale.Create((int)oBonus.IdPointSale, oClient.IdClient);

                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                       

                        

                        // The commit comes only after the balance, the movement and any bonus have
                        // been written.
                        dserver.EndTransaction();
                       
                        oResponse.ResponseCode = 0;
                        oResponse.ResponseDesc = "PAGO OK, Transacción Aprobada";
                        return oResponse;
                    }
                    else
                    {
                        // On any non-approved status, the movement's Balance is refreshed and its
                        // status set to Error. This is committed before the reply text is built.
                        oBalance = GST.Core.CasinoOnline.Balance.Load((Int16)GST.Core.CasinoOnline.MvtGame.enGame.Casino_Online_Web, oClient.IdClient, dserver);
                        oMvt.Balance = oBalance.Amount;

                        oMvt.oMvtGameAccount.Status = GST.Core.CasinoOnline.MvtGameAccount.enStatus.Error;
                        oMvt.Update(dserver);
                        dserver.EndTransaction();

                        oResponse.ResponseCode = 1;

                        long denialReasonId = 0;

                        string strdesc = string.Empty;
                        try
                        {
                            // The id is assigned before the description is read. If only the
                            // description is missing, denialReasonId is still set and the fixed
                            // texts below for ids 5, 51, 57 and 91 apply.
                            denialReasonId = dataPayment.status_details.error.reason.id.Value;
                            strdesc = dataPayment.status_details.error.reason.description.Value;
                        }
                        catch { }

                        if (strdesc != "")
                        {
                            oResponse.ResponseDesc = "PAGO con error : " + strdesc;
                        }
                        else
                        {
                            if (denialReasonId == 5)
                            {
                                oResponse.ResponseDesc = "PAGO con error : Denegada";
                            }
                            else if (denialReasonId == 51)
                            {
                                oResponse.ResponseDesc = "PAGO con error : Falta de fondos";
                            }
                            else if (denialReasonId == 57)
                            {
                                oResponse.ResponseDesc = "PAGO con error : Transacción no permitida";
                            }
                            else if (denialReasonId == 91)
                            {
                                oResponse.ResponseDesc = "PAGO con error : Emisor fuera de linea";
                            }
                            else
                            {
                                oResponse.ResponseDesc = "PAGO con error ";
                            }

                        }
                        return oResponse;
                    }

                }
                catch (Exception ex)
                {
                    // Aborting rolls back whatever balance, movement and bonus writes were made in
                    // this transaction.
                    dserver.AbortTransaccion();
                    oResponse.ResponseCode = 2;
                    oResponse.ResponseDesc = "Errror en proceso de pago ";
                    return oResponse;

                }
            }
            catch (Exception ex)
            {
                // Failures before the transaction, such as no response or a reply that is not
                // JSON, mark the movement Error with a fixed note. The exception text is then
                // returned with code 1.
                oMvt.oMvtGameAccount.Status = GST.Core.CasinoOnline.MvtGameAccount.enStatus.Error;
                oMvt.oMvtGameAccount.Obs = "Error al intentar ejecutar el Pago";
                oMvt.Update(dserver);

                oResponse.ResponseCode = 1;
                oResponse.ResponseDesc = ex.ToString();

                return oResponse;
            }

        }
    }
}
