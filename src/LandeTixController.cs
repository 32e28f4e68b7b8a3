/*
 * Exposes the web endpoints for client login, account status checks, terms acceptance and balance
 * queries, all taking a loosely typed JSON body and answering with a numeric ResponseCode plus a
 * Spanish description. Each method loads the client by user name or id, then loads its
 * ClientOptions flags (Active, Bloqued, Disabled, Closed, TermsAccepted) and checks them in a
 * fixed order, returning early on the first failure. Login is the only method that checks the
 * password, counts failed attempts, marks the client online and writes audit notes with the
 * caller's IP. A client whose terms are not yet accepted still logs in, but is flagged so the
 * caller can then post to AceptTerms. Money amounts are returned as strings formatted with the
 * eu-ES culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Policy;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;
using System.Web.Http.Cors;
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Security;
using GST.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Client = GST.Core.Security.Client;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {
        /// <summary>
        /// Static, so these lists and their timestamps are one copy shared by every request and
        /// controller instance in the application domain.
        /// </summary>
        private static List<EvolutionTables> lEvolutionTables;
        private static DateTime tEvolutionTables;
        private static List<ResponseGames> lMorePlayed;
        private static DateTime tMorePlayed;

        /// <summary>
        /// Web API builds a new controller per request, so the casino configuration is reloaded
        /// from the application parameters before every call, and values such as LoguinAttemp and
        /// Terms are current.
        /// </summary>
        public LandeTixController():base() {
            GST.Core.CasinoOnline.Configure.Refresh(AplicationParameter.LoadAll(IdAplication.CasinoOnline));

        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/Login")]
        [HttpPost]
        public ResponseLogin Login(JObject jsonData)
        {
            // Deserializo los datos recibidos
            string username = ((dynamic)jsonData).UserName.Value;
            string password = ((dynamic)jsonData).Password.Value;
            // IP is optional: reading it is wrapped so a body without it leaves the empty string,
            // which then appears in the audit notes.
            string ip = string.Empty;
            try
            {
                ip = ((dynamic)jsonData).IP.Value;
            }
            catch
            {

            }
            ResponseLogin rta = new ResponseLogin();
            DataServer dsClient = new MsSQLServer(DataAccess.DSN);
            Client c;
            ClientOptions co;
            try
            {
                // Any failure loading the client or its options ends with code 1, whose message
                // reads like the wrong-password reply (code 3).
                c = Client.LoadClientUserName(username);
                co = new ClientOptions(c.IdClient);
            }
            catch (Exception ex)
            {
                rta.ResponseCode = 1;
                rta.ResponseDesc = "Usuario o contraseña inválido";
                return rta;
            }
            // A value of zero or less turns the lockout off entirely: neither the Closed flag nor
            // failed attempts are checked below.
            short attemps = Configure.LoguinAttemp;
            //Verificar que no este bloqueado por intentos
            if (attemps > 0 && co.Closed)
            {
                // A closed account is rejected before the password is checked, and its attempt
                // counter is cleared so counting starts fresh once the password is reset.
                LoginAttemptCounter.ResetLoginAttempts(c.IdClient);
                rta.ResponseCode = 4;
                rta.ResponseDesc = "El usuario se encuentra Cerrado por alcanzar el máximo de intentos fallidos para el inicio de sesión, debe reestablecer su contraseña";
                return rta;
            }
            // Controlar usuario y password
            if (!c.PassOk(password))
            {
                // Registro intento de ingreso por password
                if (attemps > 0 && LoginAttemptCounter.RegisterFailedLogin(c.IdClient, attemps))
                {
                    // RegisterFailedLogin returned true, so this failure reached the limit: the
                    // account is persisted as Closed and later logins stop at the check above.
                    co.Closed = true;
                    co.Update(Configure.UserCreate, dsClient);
                    rta.ResponseCode = 4;
                    rta.ResponseDesc = "Alcanzó el máximo de intentos fallidos para el inicio de sesión, deberá reestablecer su contraseña";
                    return rta;

                }
                else 
                { 
                    rta.ResponseCode = 3;
                    rta.ResponseDesc = "Usuario o contraseña inválido";
                    return rta;
                }
            }

            //Inactivo
            if (!co.Active)
            {
                // The password is checked before these status flags, so an inactive, blocked or
                // disabled user with a wrong password gets code 3 and no note is written.
                ClientNotes.Insert(c.IdClient, "Intento de logueo Usuario Inactivo Plataforma Web, Ip de origen: " + ip, Configure.UserCreate);
                rta.ResponseCode = 4;
                rta.ResponseDesc = "El usuario no se encuentra Activo";
                return rta;
            }

            //Bloqueado
            if (co.Bloqued)
            {
                ClientNotes.Insert(c.IdClient, "Intento de logueo Usuario Bloqueado Plataforma Web, Ip de origen: " + ip, Configure.UserCreate);
                rta.ResponseCode = 4;
                rta.ResponseDesc = "El usuario se encuentra Bloqueado";
                return rta;
            }

            // Deshabilitado
            if (co.Disabled)
            {
                ClientNotes.Insert(c.IdClient, "Intento de logueo Usuario Deshabilitado Plataforma Web, Ip de origen: " + ip, Configure.UserCreate);
                rta.ResponseCode = 4;
                rta.ResponseDesc = "El usuario se encuentra Deshabilitado";
                return rta;
            }

            // A second options instance is loaded just to read CanDepositCC, and co is the one
            // marked online.
            ClientOptions cs = new ClientOptions(c.IdClient);
            Balance blc = Balance.Load((short)MvtGame.enGame.Casino_Online_Web, c.IdClient);
            co.Online = true;
            co.UpdateOnLine();
            rta.ResponseCode = 0;
            rta.ResponseDesc = "Datos validados";
            rta.IdClient = c.IdClient;
            rta.BirthDate = c.BirthDate;
            rta.LastName = c.LastName;
            rta.Name = c.Name;
            rta.Sex = c.Sex.ToString();
            rta.Status = c.Status.ToString();
            rta.CreateDate = c.CreateDate;
            rta.DocumentType = c.DocumentType.IdDocumentType.ToString();
            rta.DocumentNumber = c.DocumentNumber;
            rta.UserName = c.UserLogin;
            // The "N" format renders the amount with the eu-ES separators, matching the "0,00"
            // literals in GetBalance.
            rta.Balance = blc.Amount.ToString("N", new System.Globalization.CultureInfo("eu-ES"));
            rta.Cbu = c.CBU;
            rta.AliasCbu = c.AliasCBU;
            rta.CanDepositCC = cs.CanDepositCC ? "1" : "0";
            rta.Email = c.ContactDate.Email;
            rta.AddAddress = c.Address.AddAddress;
            rta.AddIdTown = c.Address.Town.IdTown;
            rta.AddTown = c.Address.Town.Name;
            rta.AddIdState = c.Address.State.IdState;
            rta.AddState = c.Address.State.Name;
            rta.AddIdCountry = c.Address.CountryAddress.IdCountry;
            rta.AddCountry = c.Address.CountryAddress.Name;
            rta.AddCP = c.Address.AddPC;

            // The login still succeeds with code 0, but Status and ResponseDesc are replaced so
            // the caller shows the terms text and then calls AceptTerms.
            if (!co.TermsAccepted) {
                rta.Status = "AceptTerms";
                rta.ResponseDesc = Configure.Terms;
                rta.ResponseCode = 0;
            }

            //Registro Login
            ClientNotes.Insert(c.IdClient, "Login Plataforma Web, Ip de origen: " + ip, Configure.UserCreate);
            return rta;


        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/ValidateUserLogin")]
        [HttpPost]
        public ResponseLogin ValidateUserLogin(JObject jsonData)
        {
            // Performs the same Active, Bloqued and Disabled checks as Login in the same order,
            // but needs no password, writes no notes and does not mark the client online.
            ResponseLogin rta = new ResponseLogin();
            Client c;
            ClientOptions co;
            try
            {
                // Deserializo los datos recibidos
                c = Client.LoadClientUserName(((dynamic)jsonData).UserName.Value);
                co = new ClientOptions(c.IdClient);
            }
            catch (Exception ex)
            {
                rta.ResponseCode = 1;
                rta.ResponseDesc = "Usuario inválido";
                return rta;
            }

            //Inactivo
            if (!co.Active)
            {
                rta.ResponseCode = 4;
                rta.ResponseDesc = "El usuario no se encuentra Activo";
                return rta;
            }

            //Bloqueado
            if (co.Bloqued)
            {
                rta.ResponseCode = 4;
                rta.ResponseDesc = "El usuario se encuentra Bloqueado";
                return rta;
            }

            // Deshabilitado
            if (co.Disabled)
            {
                rta.ResponseCode = 4;
                rta.ResponseDesc = "El usuario se encuentra Deshabilitado";
                return rta;
            }

            rta.ResponseCode = 0;
            return rta;


        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/AceptTerms")]
        [HttpPost]
        public ResponseLogin AceptTerms(JObject jsonData)
        {
            DataServer dsClient = new MsSQLServer(DataAccess.DSN);
            ResponseLogin rta = new ResponseLogin();
            Client c;
            ClientOptions co;
            try
            {
                c = Client.LoadClientUserName(((dynamic)jsonData).UserName.Value);
                co = new ClientOptions(c.IdClient);
            }
            catch (Exception ex)
            {
                rta.ResponseCode = 1;
                rta.ResponseDesc = "Usuario inválido";
                return rta;
            }

            // Only the first acceptance writes the flag and the audit note with the terms text, so
            // repeated calls just return code 0.
            if (!co.TermsAccepted) {
                co.TermsAccepted = true;
                co.Update(Configure.UserCreate, dsClient);
                ClientNotes.Insert(c.IdClient, "Aceptacion de Terminos y Condiciones: " + Configure.Terms, Configure.UserCreate);
            }

            rta.ResponseCode = 0;
            return rta;


        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetBalance")]
        [HttpPost]
        public ResponseBalance GetBalance(JObject jsonData)
        {
            DataServer dsClient = new MsSQLServer(DataAccess.DSN);
            ResponseBalance rta = new ResponseBalance();
            try
            {
                // IdClient is read as a string and converted, so a non-numeric value throws and
                // falls to the zeroed reply below.
                string strIdClient = ((dynamic)jsonData).IdClient.Value;
                long idClient = Convert.ToInt64(strIdClient);
                Balance blc = Balance.Load((short)MvtGame.enGame.Casino_Online_Web, idClient, dsClient);
                MvtBonus mvt = MvtBonus.LoadActive(idClient, dsClient);
                rta.IdClient = idClient;

                rta.Real = blc.Amount.ToString("N", new CultureInfo("eu-ES"));
                // The cashable part is the real amount minus any blocked amount, e.g. 1500 with
                // 200 blocked gives 1300, shown as "1.300,00".
                rta.Casheable = (!blc.AmountBloqued.HasValue ? blc.Amount : blc.Amount - blc.AmountBloqued.Value).ToString("N", new CultureInfo("eu-ES"));
                // A NoMvt of zero is taken as no active bonus, so the balance is the real amount
                // alone and the bonus figures are zero.
                if (mvt.NoMvt == 0)
                {
                    rta.BonusStatus = "No disponible";
                    rta.Balance = blc.Amount.ToString("N", new CultureInfo("eu-ES"));
                    rta.Bonus = (0).ToString("N", new CultureInfo("eu-ES"));

                    rta.PercentDone = (0).ToString("N", new CultureInfo("eu-ES"));
                }
                else
                {
                    //Obtengo los datos del bonus activo
                    rta.BonusStatus = mvt.Status.ToString();
                    // With an active bonus the total balance adds the current bonus amount to the
                    // real amount.
                    rta.Balance = (mvt.AmountCurrent + blc.Amount).ToString("N", new CultureInfo("eu-ES"));
                    rta.Bonus = mvt.AmountCurrent.ToString("N", new CultureInfo("eu-ES"));

                    // Wagering progress is AmountPlay over AmountFree as a percentage, e.g. 250 of
                    // 1000 gives 25, shown as "25,00"; a zero AmountFree yields 0 instead of a
                    // decimal division by zero.
                    rta.PercentDone = (mvt.AmountFree != decimal.Zero ? mvt.AmountPlay / mvt.AmountFree * 100 : decimal.Zero).ToString("N", new CultureInfo("eu-ES"));
                }

                return rta;
            }
            catch (Exception ex)
            {

            }

            // Any exception above leaves these values: IdClient 0, zero amounts written as
            // literals in the same format, and an empty bonus status.
            rta.IdClient = 0;
            rta.Balance = "0,00";
            rta.Bonus = "0,00";
            rta.Casheable = "0,00";
            rta.Real = "0,00";
            rta.PercentDone = "0,00";
            rta.BonusStatus = string.Empty;
            return rta;

        }
    }
}
