/*
 * Holds the casino online application's settings as static properties with private setters, so
 * they change only through Refresh. Refresh maps a list of name and text pairs onto them by
 * reflection, matching property names exactly and converting each text to the property's type.
 * Until Refresh has run, strings are null and numbers are zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using GST.Library;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// The settings of the casino online application, filled by Refresh from its parameters.
    /// </summary>
    public static class Configure
    {
        public static string ActivationMessage { get; private set; }
        public static string EvolutionUrl { get; private set; }
        public static int HourMaxCancelPay { get; private set; }
        public static short IdCasino { get; private set; }
        public static string InitialClientStatus { get; private set; }
        public static string Limit { get; private set; }
        public static short LoguinAttemp { get; private set; }
        public static string MPCallBack { get; private set; }
        public static string MPCheckoutproAccessToken { get; private set; }
        public static string MPCheckoutproAccessTokenNew { get; private set; }
        public static string MPCheckoutproBackUrlBase { get; private set; }
        public static string MPCheckoutproBackUrlBaseNew { get; private set; }
        public static string MPCheckoutproEmailTo { get; private set; }
        public static string MPCheckoutproName { get; private set; }
        public static string MPCheckoutproNotificationUrlBase { get; private set; }
        public static decimal MPCheckoutproPayChicoLimit { get; private set; }
        public static decimal MPCheckoutproPayChicoPermit { get; private set; }
        public static string MPClientId { get; private set; }
        public static string MPClientSecret { get; private set; }
        public static string MPDescription { get; private set; }
        public static string MPStatementDescriptor { get; private set; }
        public static string MPExternalReference { get; private set; }
        public static string MPToken { get; private set; }
        public static string MercadoPagoPaymentsURL { get; private set; }
        public static decimal MinAmountPay { get; private set; }
        public static string PrismaApikeyPublic { get; private set; }
        public static string PrismaApikeyPrivate { get; private set; }
        public static string PrismaUrl { get; private set; }
        public static string ShowCountries { get; private set; }
        public static string ShowState { get; private set; }
        public static string ShowTown { get; private set; }
        public static string SiteCategoryImagePath { get; private set; }
        public static string SiteGameImagePath { get; private set; }
        public static string Terms { get; private set; }
        public static string UserCreate { get; private set; }

        /// <summary>
        /// Sets each setting from the parameter of the same name; numbers are written with a
        /// decimal point. Parameters without a setting are ignored.
        /// </summary>
        public static void Refresh(List<AplicationParameter> parameters)
        {
            foreach (AplicationParameter parameter in parameters)
            {
                // The lookup is case-sensitive because no IgnoreCase flag is given, so a parameter
                // named "idcasino" does not set IdCasino.
                PropertyInfo property = typeof(Configure).GetProperty(parameter.Name, BindingFlags.Public | BindingFlags.Static);
                if (property != null)
                {
                    // InvariantCulture makes "12.5" parse as 12.5 for a decimal on any machine
                    // culture. Text that cannot be converted throws and stops the loop, leaving
                    // the earlier settings already changed. Examples are an empty value for an
                    // int, or "40000" for the short IdCasino.
                    property.SetValue(null, Convert.ChangeType(parameter.Value, property.PropertyType, CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
