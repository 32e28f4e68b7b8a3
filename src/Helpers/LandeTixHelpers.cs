using System;
using System.Data.SqlClient;
using System.Globalization;
using CasinoOL.Controllers;
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Security.Exceptions;
using GST.Library.Exceptions;
using GST.Library.Utility.ExtensionMethods;
using Newtonsoft.Json.Linq;

namespace CasinoOL.Helpers
{
    /// <summary>
    /// What the MercadoPago deposits (MercadoPagoPay, MercadoPagoPayNew) read from the front end's
    /// request, {"Data": {"ClientID", "Email", "Amount", "PaymentType", "PaymentMethodId", "Device",
    /// "IP"}, "BonusID"}, and how their failures are answered.
    /// </summary>
    public static class LandeTixHelpers
    {
        /// <summary>A connection of its own at each use.</summary>
        public static DataServer ClientDataAccess { get { return new MsSQLServer(DataAccess.DSN); } }

        /// <summary>A connection of its own at each use, for reading.</summary>
        public static DataServer ClientDataAccessRead { get { return new MsSQLServer(DataAccess.DSN); } }

        /// <summary>
        /// Throws ClientNotExistException unless Data.ClientID names a client, and a
        /// BussinessException when the client's account may not take electronic deposits.
        /// </summary>
        public static void CheckAccountExist(ref JObject j)
        {
            string clientID = j.ToNValue("Data", "ClientID");
            long idClient;
            if (!long.TryParse(clientID, NumberStyles.None, CultureInfo.InvariantCulture, out idClient)) throw new ClientNotExistException(clientID);
            GetClientByID(idClient);
            ClientOptions options = new ClientOptions();
            options.Load(idClient, ClientDataAccessRead);
            if (!options.Active || options.Bloqued || options.Disabled || options.Closed || !options.CanDeposit || !options.CanDepositCC)
                throw new BussinessException(MessageId.AccountNotEnabled);
        }

        /// <summary>
        /// Data.Amount: a JSON number, or text with a decimal comma; throws a BussinessException when
        /// it is missing or not positive.
        /// </summary>
        public static decimal GetPayAmount(ref JObject j)
        {
            JToken token = j.SelectToken("Data.Amount");
            decimal amount = 0;
            bool valid = token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float
                ? decimal.TryParse(token.ToString(Newtonsoft.Json.Formatting.None), NumberStyles.Float, CultureInfo.InvariantCulture, out amount)
                : decimal.TryParse(token.ToString(), NumberStyles.Number, new CultureInfo("eu-ES"), out amount));
            if (!valid || amount <= 0) throw new BussinessException(MessageId.InvalidAmount);
            return amount;
        }

        /// <summary>
        /// The client; throws ClientNotExistException when there is none.
        /// </summary>
        public static GST.Core.Security.Client GetClientByID(long id)
        {
            return GST.Core.Security.Client.LoadClientByID(id, ClientDataAccessRead);
        }

        /// <summary>
        /// The payment method the client chose (Data.PaymentMethodId, "account_money" when none);
        /// paymentType is the kind of payment (Data.PaymentType, "mercadopago" when none).
        /// </summary>
        public static string GetPaymentID(ref JObject j, out string paymentType)
        {
            paymentType = j.ToNValue("Data", "PaymentType") ?? "mercadopago";
            return j.ToNValue("Data", "PaymentMethodId") ?? "account_money";
        }

        /// <summary>
        /// Records the device (Data.Device) and address (Data.IP) the deposit was asked from, when given.
        /// </summary>
        public static void UpdateDevice(ref JObject j, MvtGame m)
        {
            string device = j.ToNValue("Data", "Device");
            if (string.IsNullOrEmpty(device)) return;
            ClientDataAccess.Execute("INSERT INTO MvtGameDevice (NoMvtGame, Device, IP) VALUES (@NoMvtGame, @Device, @IP)",
                new SqlParameter("@NoMvtGame", m.NoMvtGame), new SqlParameter("@Device", device.Length > 100 ? device.Substring(0, 100) : device),
                new SqlParameter("@IP", (object)j.ToNValue("Data", "IP")));
        }

        /// <summary>
        /// The answer to a failed deposit: 1 when the client does not exist, 2 with the rule's
        /// message when it breaks one, 3 (logged) for any other error.
        /// </summary>
        public static LandeTixController.ResponseMPHelper GetExceptionResult(Exception e, int noAuxMvt)
        {
            LandeTixController.ResponseMPHelper response = new LandeTixController.ResponseMPHelper { NoAuxMVT = noAuxMvt };
            if (e is ClientNotExistException)
            {
                response.ResponseCode = 1;
                response.ResponseDesc = "No existe el Cliente";
            }
            else if (e is BussinessException)
            {
                response.ResponseCode = 2;
                response.ResponseDesc = e.Message;
            }
            else
            {
                Logger.AddMP("MercadoPagoPay Error:" + e.Message);
                response.ResponseCode = 3;
                response.ResponseDesc = "Error al iniciar el pago: " + e.Message;
            }
            return response;
        }
    }
}
