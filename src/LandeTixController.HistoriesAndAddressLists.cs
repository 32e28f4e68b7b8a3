/*
 * Answers POST requests for a client's sport bet history, the client's account operations, and the
 * country, state and town lists used by address combos. The two history endpoints turn IdClient
 * into a number, with 0 on failure, run a procedure, and map each row to display strings with
 * currency formatting. ClientOps shows the computed tax instead of the raw amount for fixed-game
 * payment rows. The combo endpoints read whole tables and keep only codes listed in pipe-separated
 * configuration values. The state and town lists fall back to a fixed parent id when none is sent.
 */
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Teller;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace CasinoOL.Controllers
{
    /// <summary>
    /// web Services OnlLive
    /// </summary>
    public partial class LandeTixController : ApiController
    {
        #region ClientMvtSport - Get the client's sport bet movements

        [EnableCorsAttribute("*", "*", "*")]
        [Route("api/LandeTix/ClientMvtSport")]
        [HttpPost()]
        public List<ResponseClientMvtSport> ClientMvtSport(JObject jsonData)
        {
            List<ResponseClientMvtSport> result = new List<ResponseClientMvtSport>();
            DataServer cnn = new MsSQLServer(DataAccess.DSN);

            string cIdClient = Convert.ToString(((dynamic)jsonData).IdClient.Value);
            long iIdClient;
            // TryParse leaves 0 when IdClient is not a whole number, and the numeric value is
            // appended unquoted to the EXEC text.
            long.TryParse(cIdClient, out iIdClient);

            using (SqlDataReader dr = cnn.GetReaderSQL(" EXEC Report_LANDETIX_Sport_Mvt_Detail null , null, " + iIdClient))
            {
                while (dr.Read())
                {
                    ResponseClientMvtSport rk = new ResponseClientMvtSport();
                    rk.IdBet = dr["ProviderGameplayId"].ToString();
                    rk.TsMvt = dr["tsmvtBet"].ToString();
                    rk.TsMvtPago = dr["LastMvt"].ToString();
                    rk.Estado = dr["LastStatus"].ToString();
                    rk.Apuesta = dr["BetName"].ToString();

                    // Null amounts show as " $ 0.00". Otherwise, for example, 1234.5 shows as " $
                    // 1,234.50".
                    rk.Bet = dr["Bet"] == DBNull.Value ? " $ 0.00" : string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(dr["Bet"]));
                    rk.Paid = dr["Pay"] == DBNull.Value ? " $ 0.00" : string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(dr["Pay"]));
                    rk.InitBalance = dr["InitBalance"] == DBNull.Value ? " $ 0.00" : string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(dr["InitBalance"]));

                    // Known statuses are replaced by Spanish labels, and unlisted statuses pass
                    // through unchanged.
                    switch (rk.Estado)
                    {
                        case "AwardWinnings - Won":
                            rk.Estado = "Apuesta Ganada";
                            break;
                        case "CashoutBet - Cashout":
                            rk.Estado = "Retiro de Apuesta";
                            break;
                        case "LossSignal - Lost":
                            rk.Estado = "Apuesta Perdida";
                            break;
                        case "PlaceBet - Open":
                            rk.Estado = "Apuesta Abierta";
                            break;
                        case "CashoutBet - Partialcashout":
                            rk.Estado = "Retiro Parcial";
                            break;

                    }

                    result.Add(rk);
                }
            }

            return result;
        }
        #endregion

        #region ClientOps - Get client Operations

        [EnableCorsAttribute("*", "*", "*")]
        [Route("api/LandeTix/ClientOp")]
        [HttpPost()]
        public List<ResponseClientOp> ClientOps(JObject jsonData)
        {
            List<ResponseClientOp> result = new List<ResponseClientOp>();
            DataServer cnn = new MsSQLServer(DataAccess.DSN);

            string cIdClient = Convert.ToString(((dynamic)jsonData).IdClient.Value);
            long iIdClient;
            long.TryParse(cIdClient, out iIdClient);

            using (SqlDataReader dr = cnn.GetReaderSQL(" EXEC LANDETIX_ClientMVt " + iIdClient))
            {
                // Tax rates are loaded once before the loop and reused for every row.
                List<Tax> rowTaxFix = Tax.LoadTaxesByOperation((short)TypeOperation.enOperation.vtaJuegoFijoPayment);

                while (dr.Read())
                {
                    ResponseClientOp rk = new ResponseClientOp();
                    rk.TsMvt = dr["FechaHora"].ToString();
                    rk.NoMvtGame = string.Format("{0}", Convert.ToInt32(dr["NoMvtGame"]));
                    rk.InitBalance = string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(dr["InitBalance"]));
                    rk.EndBalance = string.Format(" $ {0:#,##0.00}", Convert.ToDecimal(dr["EndBalance"]));

                    rk.Operation = dr["Operation"].ToString();
                    rk.Status = dr["Status"].ToString();
                    decimal dAmount = Convert.ToDecimal(dr["Amount"]);
                    int iIdOperation = Convert.ToInt32(dr["IdOperation"]);

                    // For fixed-game payment rows, the Amount shown is the tax on the amount
                    // rather than the amount itself.
                    if (iIdOperation == (int)TypeOperation.enOperation.vtaJuegoFijoPayment)
                    {
                        //calculo del impuesto por apuesta
                        decimal dTax = 0;
                        try
                        {
                            decimal dPay = 0;
                            if (rowTaxFix.Count > 0)
                            {
                                // The percentage is turned into a fraction, so 10 becomes 0.10.
                                // CalcTaxPay fills dPay and dTax through ref, and only dTax is
                                // shown.
                                Tax.CalcTaxPay(dAmount, (rowTaxFix[0].Percentage) / 100, ref dPay, ref dTax);
                            }
                            else
                            {
                                // With no tax row configured, the full amount is shown as tax, and
                                // the catch below does the same when the calculation throws.
                                dTax = dAmount;
                            }

                        }
                        catch (Exception)
                        {
                            dTax = dAmount;
                        }
                        rk.Amount = string.Format(" $ {0:#,##0.00}", dTax);
                    }
                    else
                    {
                        rk.Amount = string.Format(" $ {0:#,##0.00}", dAmount);
                    }

                    result.Add(rk);
                }
            }

            return result;
        }
        #endregion

        #region CBPais - Combo to select country

        [EnableCorsAttribute("*", "*", "*")]
        [Route("api/LandeTix/GetCountries")]
        [HttpPost()]
        public List<ResponseCountry> CBPais(JObject jsonData)
        {
            DataServer cnn = new MsSQLServer(DataAccess.DSN);
            List<ResponseCountry> result = new List<ResponseCountry>();

            ResponseCountry rk;
            //Filtro a paises con campos que respondera todo JSON de combo a los diferentes paises que seleccionara
            string cPaises = "|" + Configure.ShowCountries + "|";

            // Every country is read, and filtering by ShowCountries happens in memory below.
            using (SqlDataReader dr = cnn.GetReaderSQL(string.Format("SELECT * FROM dbo.Client_Country")))
            {
                while (dr.Read())
                {
                    rk = new ResponseCountry
                    {
                        Code = Convert.ToInt32(dr["IdCountry"]),
                        Desc = dr["Name"].ToString() ,
                        Default = Convert.ToBoolean(dr["CountryDefault"])

                    };
                    if (cPaises.Contains("|" + rk.Code.ToString() + "|"))
                    {
                        result.Add(rk);
                    }

                }
            }

            return result;
        }

        #endregion

        #region CBProvincia - Combo to select State

        [EnableCorsAttribute("*", "*", "*")]
        [Route("api/LandeTix/GetState")]
        [HttpPost]
        public List<ResponseState> CBProvincia(JObject jsonData)
        {
            string cValor = String.Empty;
            DataServer cnn = new MsSQLServer(DataAccess.DSN);
            List<ResponseState> result = new List<ResponseState>();
            ResponseState rk;

            string cProvincias = "|" + Configure.ShowState + "|";
            try
            {
                // If IdCountry is absent or cannot be read, the exception is swallowed and cValor
                // stays empty.
                cValor = Convert.ToString(((dynamic)jsonData).IdCountry.Value);
            }
            catch { }

            // An empty value falls back to country 12.
            if (cValor == String.Empty)
                cValor = "12";

            int iIdCountry;
            // A non-numeric value parses to 0, and that id is then queried.
            int.TryParse(cValor, out iIdCountry);

            using (SqlDataReader dr = cnn.GetReaderSQL(string.Format("SELECT * FROM dbo.Client_State where IdCountry={0}", iIdCountry)))
            {
                while (dr.Read())
                {
                    rk = new ResponseState
                    {
                        Code = Convert.ToInt32(dr["IdState"]),
                        Desc = dr["Name"].ToString()

                    };
                    // Only states whose code appears in the pipe-wrapped ShowState list are
                    // returned.
                    if (cProvincias.Contains("|" + rk.Code.ToString() + "|"))
                        result.Add(rk);

                }
            }

            return result;
        }

        #endregion

        #region CBCiudad - Combo to select Town

        [EnableCorsAttribute("*", "*", "*")]
        [Route("api/LandeTix/GetCity")]
        [HttpPost]
        public List<ResponseCity> CBCiudad(JObject jsonData)
        {
            string cValor = String.Empty;
            DataServer cnn = new MsSQLServer(DataAccess.DSN);
            List<ResponseCity> result = new List<ResponseCity>();
            ResponseCity rk;
            string cCiudades = "|" + Configure.ShowTown + "|";
            try
            {
                cValor = Convert.ToString(((dynamic)jsonData).IdState.Value);
            }
            catch { }

            // A missing or empty IdState falls back to state 1.
            if (cValor == String.Empty)
                cValor = "1";

            int iIdState;
            // A non-numeric IdState parses to 0, and that id is then queried.
            int.TryParse(cValor, out iIdState);

            using (SqlDataReader dr = cnn.GetReaderSQL(string.Format("SELECT * FROM dbo.Client_Town where IdState={0}", iIdState)))
            {
                while (dr.Read())
                {
                    rk = new ResponseCity
                    {
                        Code = Convert.ToInt32(dr["IdTown"]),
                        Desc = dr["Name"].ToString()
                    };
                    // Only towns whose code appears in the pipe-wrapped ShowTown list are
                    // returned.
                    if (cCiudades.Contains("|" + rk.Code.ToString() + "|"))
                        result.Add(rk);
                }
            }
            return result;
        }
        #endregion

    }
}
