/*
 * Lists a client's bonus movements, lets the client accept or cancel one, and checks whether a
 * bonus code can be used. GetBonos turns each MvtBonus into display strings. The code checks scan
 * all bonuses from Bonus.LoadAll for an active CODE-type entry with that exact code. AceptBonos
 * and CancelBonos load the movement, check its status, then call the static Confirm or Cancel.
 * Response codes are 0 for success, 1 for a rejected code, -1 for an exception and -2 for a status
 * that does not allow the action.
 */
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Http;
using System.Web.Http.Cors;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetBonos")]
        [HttpPost]
        public List<ResponseBonos> GetBonos([FromBody] JObject jsonData)
        {
            DataServer dts = new MsSQLServer(DataAccess.DSN);
            ResponseBonos response = new ResponseBonos();
            List<ResponseBonos> lstResponse = new List<ResponseBonos>();

            // IdClient must arrive as a JSON string, which is cast and then parsed to long. A
            // non-numeric value throws out of the endpoint.
            long IdClient = Convert.ToInt64((string)((dynamic)jsonData).IdClient.Value);

            List<MvtBonus> lBonos = MvtBonus.LoadAll(IdClient, dts);

            foreach(MvtBonus mb in lBonos)
            {
                response = new ResponseBonos(); 
                response.NoMvt = mb.NoMvt;
                response.Name = mb.Name;
                response.DateStart = mb.DateAssign.ToString("dd/MM/yyyy");
                // Amounts use the eu-ES N format, with a comma for decimals, a period for grouping
                // and two decimals, so 1234.5 becomes 1.234,50.
                response.Amount = mb.Amount.ToString("N", new CultureInfo("eu-ES"));
                // Progress is AmountPlay divided by AmountFree, as a percentage. AmountFree 200
                // with AmountPlay 50 gives 25,00, and an AmountFree of zero gives 0 instead of
                // dividing by zero.
                response.PercentDone = (mb.AmountFree != decimal.Zero ? mb.AmountPlay / mb.AmountFree * 100 : decimal.Zero).ToString("N", new CultureInfo("eu-ES"));
                response.Terms = mb.Terms.Replace('"', '\'');
                // The status is sent as its enum member name.
                response.Status = mb.Status.ToString();
                response.MayCancel = mb.MayCancel;

                lstResponse.Add(response);

            }

            return lstResponse;  
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/ValidateActiveBono")]
        [HttpPost]
        public ResponseHelper ValidateActiveBono([FromBody] JObject jsonData)
        {
            var bonusCode = Convert.ToString(((dynamic)jsonData).BonusCode.Value);
            ResponseHelper response = new ResponseHelper();
            Bonus bonus = null;
            // All bonuses are loaded before the try, so a failure in LoadAll escapes instead of
            // returning -1.
            List<Bonus> bonusCodes = Bonus.LoadAll();

            try
            {
                if (bonusCode != string.Empty)
                {
                    // BonusCode is compared exactly, including case, and the first matching bonus
                    // is enough. An empty code skips the search, leaves bonus null and is
                    // rejected.
                    bonus = bonusCodes.Find(x => x.Type.Equals(Bonus.enType.CODE) && x.Status.Equals(Bonus.enStatus.ACTIVE) && x.BonusCode == bonusCode);
                }
                
                    if (bonus != null)
                    {
                        response.ResponseCode = 0;
                        response.ResponseDesc = "Código válido";
                    }
                    else
                    {
                        response.ResponseCode = 1;
                        response.ResponseDesc = "Código rechazado";
                    }
            }
            catch (Exception) 
            {
                response.ResponseCode = -1;
                response.ResponseDesc = "Error de aceptación del bono.";
            }

            return response;
        }

        /// <summary>
        /// Runs the same test as a private bool for use inside the controller. It returns true only
        /// for an active CODE bonus with exactly that code, and returns false on any exception
        /// raised inside the try.
        /// </summary>
        private bool ValidateActiveBono(string bonusCode)
        {
            Bonus bonus = null;
            List<Bonus> bonusCodes = Bonus.LoadAll();

            var validate = false;
            try
            {
                if (bonusCode != string.Empty)
                {
                    bonus = bonusCodes.Find(x => x.Type.Equals(Bonus.enType.CODE) && x.Status.Equals(Bonus.enStatus.ACTIVE) && x.BonusCode == bonusCode);
                }

                if (bonus != null)
                {
                    validate = true;
                }

                return validate;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/AceptBono")]
        [HttpPost]
        public ResponseHelper AceptBonos([FromBody] JObject jsonData)
        {
            DataServer dts = new MsSQLServer(DataAccess.DSN);
            ResponseHelper rh = new ResponseHelper();

            try
            {
                int NoMvt = Convert.ToInt32(((dynamic)jsonData).NoMvt.Value);

                // A NoMvt of 0 skips all work and still returns the success response.
                if (NoMvt != 0)
                {
                    MvtBonus mb = MvtBonus.LoadMvt(NoMvt, dts);

                    // Only INICIAL movements may be confirmed. Any other status returns -2 with
                    // the status name in the message.
                    if (mb.Status == MvtBonus.enStatus.INICIAL)
                    {
                        MvtBonus.Confirm(NoMvt);
                    }
                    else
                    {
                        rh.ResponseCode = -2;
                        rh.ResponseDesc = "Error de acpetación del Bono, se encuentra en estado " + mb.Status.ToString();
                        return rh;
                    }

                }
            }
            catch
            {
                rh.ResponseCode = -1;
                rh.ResponseDesc = "Error de aceptación del Bono";

                return rh;
            }

            rh.ResponseCode = 0;
            rh.ResponseDesc = "El Bono ha sido Aceptado";
            return rh;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/CancelBono")]
        [HttpPost]
        public ResponseHelper CancelBonos([FromBody] JObject jsonData)
        {
            DataServer dts = new MsSQLServer(DataAccess.DSN);
            ResponseHelper rh = new ResponseHelper();

            try
            {
                int NoMvt = Convert.ToInt32(((dynamic)jsonData).NoMvt.Value);

                if (NoMvt != 0)
                {
                    MvtBonus mb = MvtBonus.LoadMvt(NoMvt, dts);

                    // Cancelling allows one more status than accepting: PENDIENTE_CONFIRMAR as
                    // well as INICIAL. Other statuses return -2.
                    if (mb.Status == MvtBonus.enStatus.PENDIENTE_CONFIRMAR || mb.Status == MvtBonus.enStatus.INICIAL )
                    {
                        MvtBonus.Cancel(NoMvt);
                    }
                    else
                    {
                        rh.ResponseCode = -2;
                        rh.ResponseDesc = "Error de cancelación del Bono, se encuentra en estado " + mb.Status.ToString();
                        return rh;
                    }

                }
            }
            catch
            {
                rh.ResponseCode = -1;
                rh.ResponseDesc = "Error de cancelación del Bono";

                return rh;
            }

            rh.ResponseCode = 0;
            rh.ResponseDesc = "El Bono ha sido Cancelado";
            return rh;
        }



    }
}
