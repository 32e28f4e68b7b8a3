// Stand-in for the MercadoPago .NET SDK v2 (NuGet "mercadopago-sdk"), which is not served here.
// It holds only the types and members that src/LandeTixController.*.cs call. The clients make
// the calls of MercadoPago's REST API (POST /v1/payments, GET /v1/payments/{id},
// POST /checkout/preferences, GET /merchant_orders/{id}) against MercadoPagoConfig.BaseUrl:
// appSettings "MercadoPagoBaseUrl", else http://127.0.0.1:8082 (stubs/Gateways), with
// "Authorization: Bearer {MercadoPagoConfig.AccessToken}" and MercadoPago's snake_case JSON.
// A non-2xx answer throws an HttpRequestException carrying the status and the answer's message.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using MercadoPago.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace MercadoPago.Config
{
    public static class MercadoPagoConfig
    {
        public static string AccessToken { get; set; }

        /// <summary>
        /// Unlike the SDK, which calls MercadoPago's own API host, this stub sends every call to
        /// this address, which is read from appSettings once, when the class is first used.
        /// </summary>
        public static string BaseUrl { get; set; } = ReadBaseUrl();

        static string ReadBaseUrl()
        {
            string url = ConfigurationManager.AppSettings["MercadoPagoBaseUrl"];
            return (string.IsNullOrWhiteSpace(url) ? "http://127.0.0.1:8082" : url.Trim()).TrimEnd('/');
        }
    }
}

namespace MercadoPago.Client
{
    /// <summary>
    /// In the SDK, client methods take RequestOptions to set the access token for one call, but no
    /// method here takes one, so this token is never sent and MercadoPagoConfig.AccessToken is
    /// always used.
    /// </summary>
    public class RequestOptions
    {
        public string AccessToken { get; set; }
    }

    internal static class Api
    {
        static readonly HttpClient Http = new HttpClient();

        static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy-MM-dd'T'HH:mm:ss.fffzzz",
        };

        internal static async Task<T> SendAsync<T>(HttpMethod method, string path, object body)
        {
            using (var request = new HttpRequestMessage(method, MercadoPagoConfig.BaseUrl + path))
            {
                if (!string.IsNullOrEmpty(MercadoPagoConfig.AccessToken))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", MercadoPagoConfig.AccessToken);
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, Json), Encoding.UTF8, "application/json");
                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The SDK throws a MercadoPagoApiException here, with the status and the
                    // parsed API error as properties, so handlers for that type will not catch
                    // this exception.
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException(string.Format("MercadoPago API {0} {1}: {2}", (int)response.StatusCode, path, Message(text)));
                    return JsonConvert.DeserializeObject<T>(text, Json);
                }
            }
        }

        static string Message(string text)
        {
            try { return (string)JObject.Parse(text)["message"] ?? text; }
            catch (JsonException) { return text; }
        }
    }
}

namespace MercadoPago.Client.Common
{
    public class IdentificationRequest
    {
        public string Type { get; set; }
        public string Number { get; set; }
    }
}

namespace MercadoPago.Client.Payment
{
    using PaymentResource = global::MercadoPago.Resource.Payment.Payment;

    public class PaymentPayerRequest
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class PaymentCreateRequest
    {
        public decimal? TransactionAmount { get; set; }
        public string Token { get; set; }
        public string Description { get; set; }
        public int? Installments { get; set; }
        public string PaymentMethodId { get; set; }
        public string IssuerId { get; set; }
        public string NotificationUrl { get; set; }
        public string StatementDescriptor { get; set; }
        public string ExternalReference { get; set; }
        public bool? BinaryMode { get; set; }
        public PaymentPayerRequest Payer { get; set; }
    }

    public class PaymentClient
    {
        public Task<PaymentResource> CreateAsync(PaymentCreateRequest request)
        {
            return Api.SendAsync<PaymentResource>(HttpMethod.Post, "/v1/payments", request);
        }

        public PaymentResource Get(long id)
        {
            return Api.SendAsync<PaymentResource>(HttpMethod.Get, "/v1/payments/" + id, null).GetAwaiter().GetResult();
        }
    }
}

namespace MercadoPago.Client.Preference
{
    using MercadoPago.Client.Common;
    using PreferenceResource = global::MercadoPago.Resource.Preference.Preference;

    public class PreferenceItemRequest
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public int? Quantity { get; set; }
        public string CurrencyId { get; set; }
        public decimal? UnitPrice { get; set; }
    }

    public class PreferenceBackUrlsRequest
    {
        public string Success { get; set; }
        public string Failure { get; set; }
        public string Pending { get; set; }
    }

    public class PreferencePayerRequest
    {
        public string Email { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public IdentificationRequest Identification { get; set; }
    }

    public class PreferenceRequest
    {
        public string ExternalReference { get; set; }
        public List<PreferenceItemRequest> Items { get; set; }
        public PreferenceBackUrlsRequest BackUrls { get; set; }
        public bool? BinaryMode { get; set; }
        public string AutoReturn { get; set; }
        public string NotificationUrl { get; set; }
        public string StatementDescriptor { get; set; }
        public string Purpose { get; set; }
        public PreferencePayerRequest Payer { get; set; }
        public bool? Expires { get; set; }
        public DateTime? ExpirationDateTo { get; set; }
    }

    public class PreferenceClient
    {
        public Task<PreferenceResource> CreateAsync(PreferenceRequest request)
        {
            return Api.SendAsync<PreferenceResource>(HttpMethod.Post, "/checkout/preferences", request);
        }
    }
}

namespace MercadoPago.Client.MerchantOrder
{
    using MerchantOrderResource = global::MercadoPago.Resource.MerchantOrder.MerchantOrder;

    public class MerchantOrderClient
    {
        public MerchantOrderResource Get(long id)
        {
            return Api.SendAsync<MerchantOrderResource>(HttpMethod.Get, "/merchant_orders/" + id, null).GetAwaiter().GetResult();
        }
    }
}

namespace MercadoPago.Resource.Payment
{
    public class PaymentOrder
    {
        public long? Id { get; set; }
    }

    /// <summary>
    /// Holds only four of the many fields of the SDK's Payment, so any other field in the JSON
    /// answer is dropped when it is deserialized.
    /// </summary>
    public class Payment
    {
        public long? Id { get; set; }
        public string Status { get; set; }
        public string StatusDetail { get; set; }
        public PaymentOrder Order { get; set; }
    }
}

namespace MercadoPago.Resource.Preference
{
    public class Preference
    {
        public string Id { get; set; }
        public string InitPoint { get; set; }
        public string SandboxInitPoint { get; set; }
    }
}

namespace MercadoPago.Resource.MerchantOrder
{
    public class MerchantOrderPayment
    {
        public long? Id { get; set; }
        public string Status { get; set; }
        public decimal? TransactionAmount { get; set; }
    }

    public class MerchantOrder
    {
        public long? Id { get; set; }
        public string ExternalReference { get; set; }
        public decimal? TotalAmount { get; set; }
        public List<MerchantOrderPayment> Payments { get; set; }
    }
}
