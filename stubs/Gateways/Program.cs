// Stand-in for the HTTP APIs of two billing services that can't be reached here:
//  - MercadoPago (api.mercadopago.com): POST /oauth/token, POST /v1/payments, GET /v1/payments/{id},
//    POST /v1/payments/{id}/refunds, POST /checkout/preferences, GET /checkout/preferences/{id}
//    (also GET /checkout/pay/{id}: init_point, sandbox_init_point), GET /merchant_orders/{id}.
//  - Prisma / Decidir, under /prisma: POST tokens, POST payments, GET payments/{id}, POST payments/{id}/refunds.
// Control endpoints, for tests and tries only (never the app): POST /control/approve-next,
// POST /control/pay-preference/{preferenceId}, POST /control/refund/{paymentId}.
// A payment is rejected unless the caller set the next one approved. Everything is kept in memory;
// every answer is computed from what was sent and stored. Listens on http://127.0.0.1:8082 (port = first arg).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

string port = args.Length > 0 ? args[0] : "8082";
string baseUrl = "http://127.0.0.1:" + port;
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Urls.Add(baseUrl);

var gate = new object();
var approveNext = new HashSet<string>();                       // gateways whose next payment is approved
var oauth = new Dictionary<string, (string Secret, string Token)>();
var payments = new Dictionary<long, JsonObject>();
var preferences = new Dictionary<string, Pref>();
var orders = new Dictionary<long, Order>();
var tokens = new Dictionary<string, JsonObject>();
var prisma = new Dictionary<long, JsonObject>();
long nextPayment = 1000000000, nextOrder = 2000000000, nextRefund = 3000000000, nextPref = 0, nextPrisma = 100000, nextPrismaRefund = 500000;

var jsonOut = new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
IResult J(JsonNode n, int code = 200) => Results.Text(n.ToJsonString(jsonOut), "application/json", Encoding.UTF8, code);
IResult MpError(int code, string error, string message) =>
    J(new JsonObject { ["message"] = message, ["error"] = error, ["status"] = code, ["cause"] = new JsonArray() }, code);
IResult PrError(int code, string type, string c, string param) => J(new JsonObject {
    ["error_type"] = type, ["validation_errors"] = new JsonArray(new JsonObject { ["code"] = c, ["param"] = param }) }, code);
IResult Invalid(string c, string param) => PrError(400, "invalid_request_error", c, param);
IResult PrNotFound(long id) => J(new JsonObject { ["error_type"] = "not_found_error", ["entity_name"] = "payment", ["id"] = id.ToString() }, 404);
// Any non-empty Bearer value is accepted, whatever it holds and however old it is. The real
// MercadoPago API answers 401 for a token it did not issue or one that has expired, so the
// reported expires_in is never enforced here.
bool Authorized(HttpRequest r) {
    string a = r.Headers.Authorization.ToString();
    return a.StartsWith("Bearer", StringComparison.OrdinalIgnoreCase) && a.Substring(6).Trim().Length > 0;
}
IResult BadJson() => MpError(400, "bad_request", "invalid JSON body");
IResult NoAuth() => MpError(401, "unauthorized", "invalid access token");
bool TakeApproval(string gateway) { lock (gate) return approveNext.Remove(gateway); }

// The MercadoPago refund, shared by POST /v1/payments/{id}/refunds and /control/refund/{id}.
IResult Refund(long id, decimal? amount, bool answerPayment) {
    lock (gate) {
        if (!payments.TryGetValue(id, out var p)) return MpError(404, "not_found", "Payment not found");
        string status = Str(p["status"]);
        if (status != "approved") return MpError(400, "bad_request", $"Payment {id} is {status}: only approved payments can be refunded");
        decimal total = Dec(p["transaction_amount"]).Value, done = Dec(p["transaction_amount_refunded"]) ?? 0, left = total - done;
        decimal a = amount ?? left;
        if (a <= 0 || a > left) return MpError(400, "bad_request", $"Invalid refund amount {a}: {left} can be refunded");
        done += a;
        var refund = new JsonObject { ["id"] = ++nextRefund, ["payment_id"] = id, ["amount"] = N(a), ["status"] = "approved",
            ["refund_mode"] = "standard", ["date_created"] = Now() };
        p["refunds"].AsArray().Add(refund);
        p["transaction_amount_refunded"] = N(done);
        p["status"] = done == total ? "refunded" : "approved";
        p["status_detail"] = done == total ? "refunded" : "partially_refunded";
        p["date_last_updated"] = Now();
        return answerPayment ? J(p.DeepClone()) : J(refund.DeepClone(), 201);
    }
}

JsonObject NewPayment(JsonObject src, decimal amount, bool approved, long? orderId) {
    var p = new JsonObject {
        ["id"] = ++nextPayment, ["date_created"] = Now(), ["date_approved"] = approved ? Now() : null, ["date_last_updated"] = Now(),
        ["operation_type"] = "regular_payment", ["status"] = approved ? "approved" : "rejected",
        ["status_detail"] = approved ? "accredited" : "cc_rejected_other_reason", ["currency_id"] = "ARS",
        ["transaction_amount"] = N(amount), ["transaction_amount_refunded"] = 0, ["merchant_account_id"] = null,
        ["order"] = orderId == null ? new JsonObject() : new JsonObject { ["id"] = orderId, ["type"] = "mercadopago" },
        ["refunds"] = new JsonArray(), ["live_mode"] = false };
    foreach (var k in new[] { "description", "external_reference", "payment_method_id", "issuer_id", "installments",
                              "payer", "notification_url", "statement_descriptor", "binary_mode" })
        p[k] = src[k]?.DeepClone();
    payments[(long)p["id"]] = p;
    return p;
}

JsonObject OrderJson(Order o) {
    var ps = o.Payments.Select(id => payments[id]).ToList();
    decimal paid = ps.Where(p => Str(p["status"]) is "approved" or "refunded").Sum(p => Dec(p["transaction_amount"]).Value);
    decimal refunded = ps.Sum(p => Dec(p["transaction_amount_refunded"]) ?? 0);
    string orderStatus = refunded > 0 ? (refunded >= paid ? "reverted" : "partially_reverted")
        : paid >= o.Total ? "paid" : paid > 0 ? "partially_paid" : "payment_required";
    var list = new JsonArray();
    foreach (var p in ps)
        list.Add(new JsonObject { ["id"] = p["id"].DeepClone(), ["transaction_amount"] = p["transaction_amount"].DeepClone(),
            ["status"] = p["status"].DeepClone(), ["status_detail"] = p["status_detail"].DeepClone(),
            ["date_approved"] = p["date_approved"]?.DeepClone(), ["last_modified"] = p["date_last_updated"].DeepClone(),
            ["amount_refunded"] = p["transaction_amount_refunded"].DeepClone() });
    var pref = preferences[o.PreferenceId].Json;
    return new JsonObject { ["id"] = o.Id, ["status"] = paid - refunded >= o.Total ? "closed" : "opened",
        ["external_reference"] = pref["external_reference"]?.DeepClone(), ["preference_id"] = o.PreferenceId,
        ["payments"] = list, ["notification_url"] = pref["notification_url"]?.DeepClone(), ["date_created"] = o.Created,
        ["items"] = pref["items"]?.DeepClone(), ["total_amount"] = N(o.Total), ["paid_amount"] = N(paid),
        ["refunded_amount"] = N(refunded), ["order_status"] = orderStatus, ["cancelled"] = false };
}

// ---------- MercadoPago ----------
app.MapPost("/oauth/token", async (HttpRequest r) => {
    var b = await Body(r);
    if (b == null) return BadJson();
    if (Str(b["grant_type"]) != "client_credentials") return MpError(400, "unsupported_grant_type", "grant_type must be client_credentials");
    string id = Str(b["client_id"]), secret = Str(b["client_secret"]);
    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(secret)) return MpError(400, "invalid_client", "client_id and client_secret are required");
    lock (gate) {
        // The first request for a client_id registers whatever secret it brings, and later
        // requests only have to repeat that secret. MercadoPago instead checks both values against
        // the credentials of an existing application.
        if (!oauth.TryGetValue(id, out var c))
            oauth[id] = c = (secret, "APP_USR-" + id + "-" + Guid.NewGuid().ToString("N"));
        else if (c.Secret != secret) return MpError(401, "invalid_client", "invalid client_secret for client_id " + id);
        return J(new JsonObject { ["access_token"] = c.Token, ["token_type"] = "bearer", ["expires_in"] = 21600,
            ["scope"] = "offline_access read write", ["live_mode"] = false });
    }
});

app.MapPost("/v1/payments", async (HttpRequest r) => {
    if (!Authorized(r)) return NoAuth();
    var b = await Body(r);
    if (b == null) return BadJson();
    decimal? amount = Dec(b["transaction_amount"]);
    if (amount == null || amount <= 0) return MpError(400, "bad_request", "transaction_amount must be a positive number");
    bool approved = TakeApproval("mercadopago");
    lock (gate) return J(NewPayment(b, amount.Value, approved, null).DeepClone(), 201);
});

app.MapGet("/v1/payments/{id:long}", (HttpRequest r, long id) => {
    if (!Authorized(r)) return NoAuth();
    lock (gate) return payments.TryGetValue(id, out var p) ? J(p.DeepClone()) : MpError(404, "not_found", "Payment not found");
});

app.MapPost("/v1/payments/{id:long}/refunds", async (HttpRequest r, long id) => {
    if (!Authorized(r)) return NoAuth();
    var b = await Body(r);
    return b == null ? BadJson() : Refund(id, Dec(b["amount"]), false);
});

app.MapPost("/checkout/preferences", async (HttpRequest r) => {
    if (!Authorized(r)) return NoAuth();
    var b = await Body(r);
    if (b == null) return BadJson();
    if (b["items"] is not JsonArray items || items.Count == 0) return MpError(400, "invalid_items", "items needed");
    decimal total = 0;
    foreach (var it in items) {
        decimal? price = Dec(it?["unit_price"]), qty = Dec(it?["quantity"]);
        if (price == null || price <= 0 || qty == null || qty < 1) return MpError(400, "invalid_items", "each item needs unit_price > 0 and quantity >= 1");
        total += price.Value * qty.Value;
    }
    DateTimeOffset? expires = null;
    if (b["expires"] is JsonValue ev && ev.TryGetValue(out bool e) && e && DateTimeOffset.TryParse(Str(b["expiration_date_to"]), out var to)) expires = to;
    lock (gate) {
        string id = (++nextPref) + "-" + Guid.NewGuid();
        var pref = (JsonObject)b.DeepClone();
        pref["id"] = id;
        pref["init_point"] = $"{baseUrl}/checkout/pay/{id}";
        pref["sandbox_init_point"] = $"{baseUrl}/checkout/pay/{id}?sandbox=true";
        pref["date_created"] = Now();
        pref["operation_type"] = "regular_payment";
        preferences[id] = new Pref { Json = pref, Total = total, Expires = expires };
        return J(pref.DeepClone(), 201);
    }
});

IResult GetPref(HttpRequest r, string id) {
    lock (gate) return preferences.TryGetValue(id, out var p) ? J(p.Json.DeepClone()) : MpError(404, "not_found", "Preference not found");
}
app.MapGet("/checkout/preferences/{id}", (HttpRequest r, string id) => Authorized(r) ? GetPref(r, id) : NoAuth());
// Here the init_point URL returns the preference JSON, with no token needed, where MercadoPago
// serves its web checkout page. A preference is paid in this stub only through
// /control/pay-preference.
app.MapGet("/checkout/pay/{id}", GetPref);

app.MapGet("/merchant_orders/{id:long}", (HttpRequest r, long id) => {
    if (!Authorized(r)) return NoAuth();
    lock (gate) return orders.TryGetValue(id, out var o) ? J(OrderJson(o)) : MpError(404, "not_found", "Merchant order not found");
});

// ---------- Prisma (Decidir) ----------
IResult PrismaNoKey() => J(new JsonObject { ["error_type"] = "authentication_error", ["message"] = "apikey header required" }, 401);
// Any non-empty apikey header passes. Decidir checks the key against the site's credentials and
// rejects an unknown one with 401.
bool HasKey(HttpRequest r) => r.Headers["apikey"].ToString().Trim().Length > 0;

app.MapPost("/prisma/tokens", async (HttpRequest r) => {
    if (!HasKey(r)) return PrismaNoKey();
    var b = await Body(r);
    if (b == null) return Invalid("malformed_json", "body");
    string card = Str(b["card_number"]) ?? "", month = Str(b["card_expiration_month"]) ?? "", year = Str(b["card_expiration_year"]) ?? "",
           cvv = Str(b["security_code"]) ?? "";
    if (card.Length < 13 || card.Length > 19 || !card.All(char.IsDigit)) return Invalid("invalid_param", "card_number");
    if (!int.TryParse(month, out int m) || m < 1 || m > 12) return Invalid("invalid_param", "card_expiration_month");
    if (year.Length != 2 || !int.TryParse(year, out int y)) return Invalid("invalid_param", "card_expiration_year");
    if (new DateTime(2000 + y, m, 1).AddMonths(1) <= DateTime.Now) return Invalid("invalid_expiry_date", "expiry_date");
    if (cvv.Length < 3 || cvv.Length > 4 || !cvv.All(char.IsDigit)) return Invalid("invalid_param", "security_code");
    var t = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["status"] = "active", ["card_number_length"] = card.Length,
        ["date_created"] = Now(), ["bin"] = card.Substring(0, 6), ["last_four_digits"] = card.Substring(card.Length - 4),
        ["security_code_length"] = cvv.Length, ["expiration_month"] = month, ["expiration_year"] = year,
        ["date_due"] = DateTimeOffset.Now.AddMinutes(15).ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz"),
        ["cardholder"] = new JsonObject { ["identification"] = b["card_holder_identification"]?.DeepClone(), ["name"] = b["card_holder_name"]?.DeepClone() } };
    lock (gate) tokens[(string)t["id"]] = t;
    return J(t.DeepClone(), 201);
});

app.MapPost("/prisma/payments", async (HttpRequest r) => {
    if (!HasKey(r)) return PrismaNoKey();
    var b = await Body(r);
    if (b == null) return Invalid("malformed_json", "body");
    string token = Str(b["token"]), site = Str(b["site_transaction_id"]);
    decimal? amount = Dec(b["amount"]);
    if (string.IsNullOrEmpty(site)) return Invalid("empty", "site_transaction_id");
    if (amount == null || amount <= 0 || amount != decimal.Truncate(amount.Value)) return Invalid("invalid_param", "amount");
    lock (gate) {
        if (token == null || !tokens.TryGetValue(token, out var t) || Str(t["status"]) != "active") return Invalid("invalid_param", "token");
        if (prisma.Values.Any(p => Str(p["site_transaction_id"]) == site)) return PrError(409, "invalid_request_error", "repeated", "site_transaction_id");
        t["status"] = "used";
        bool approved = TakeApproval("prisma");
        var p = new JsonObject { ["id"] = ++nextPrisma, ["site_transaction_id"] = site, ["payment_method_id"] = b["payment_method_id"]?.DeepClone(),
            ["amount"] = N(amount.Value), ["currency"] = b["currency"]?.DeepClone(), ["status"] = approved ? "approved" : "rejected",
            ["status_details"] = new JsonObject { ["ticket"] = nextPrisma.ToString(), ["card_authorization_code"] = approved ? (nextPrisma % 1000000).ToString("D6") : "", ["error"] = approved ? null : new JsonObject { ["type"] = "invalid_status",
                    ["reason"] = new JsonObject { ["id"] = 5, ["description"] = "DENEGADA", ["additional_description"] = "" } } },
            ["date"] = Now(), ["bin"] = t["bin"].DeepClone(), ["installments"] = b["installments"]?.DeepClone(),
            ["payment_type"] = b["payment_type"]?.DeepClone(), ["sub_payments"] = b["sub_payments"]?.DeepClone() ?? new JsonArray(),
            ["token"] = token, ["amount_refunded"] = 0 };
        prisma[(long)p["id"]] = p;
        return J(p.DeepClone(), approved ? 201 : 402);
    }
});

app.MapGet("/prisma/payments/{id:long}", (HttpRequest r, long id) => {
    if (!HasKey(r)) return PrismaNoKey();
    lock (gate) return prisma.TryGetValue(id, out var p) ? J(p.DeepClone())
        : PrNotFound(id);
});

app.MapPost("/prisma/payments/{id:long}/refunds", async (HttpRequest r, long id) => {
    if (!HasKey(r)) return PrismaNoKey();
    var b = await Body(r);
    if (b == null) return Invalid("malformed_json", "body");
    lock (gate) {
        if (!prisma.TryGetValue(id, out var p))
            return PrNotFound(id);
        if (Str(p["status"]) != "approved") return PrError(400, "invalid_status_error", Str(p["status"]), "status");
        decimal left = Dec(p["amount"]).Value - Dec(p["amount_refunded"]).Value, a = Dec(b["amount"]) ?? left;
        if (a <= 0 || a > left || a != decimal.Truncate(a)) return Invalid("invalid_param", "amount");
        p["amount_refunded"] = N(Dec(p["amount_refunded"]).Value + a);
        if (a == left) p["status"] = "refunded";
        return J(new JsonObject { ["id"] = ++nextPrismaRefund, ["amount"] = N(a), ["sub_payments"] = null, ["error"] = null, ["status"] = "approved" }, 201);
    }
});

// ---------- control (tests and tries only) ----------
app.MapPost("/control/approve-next", async (HttpRequest r) => {
    var b = await Body(r);
    string g = Str(b?["gateway"]) ?? "mercadopago";
    if (g != "mercadopago" && g != "prisma") return J(new JsonObject { ["message"] = "gateway must be mercadopago or prisma" }, 400);
    lock (gate) approveNext.Add(g);
    return J(new JsonObject { ["gateway"] = g, ["approve_next"] = true });
});

app.MapPost("/control/pay-preference/{id}", async (HttpRequest r, string id) => {
    var b = await Body(r) ?? new JsonObject();
    string status = Str(b["status"]) ?? "rejected";
    if (status != "approved" && status != "rejected") return MpError(400, "bad_request", "status must be approved or rejected");
    lock (gate) {
        if (!preferences.TryGetValue(id, out var pref)) return MpError(404, "not_found", "Preference not found");
        if (pref.Expires < DateTimeOffset.Now) return MpError(400, "bad_request", "Preference expired at " + pref.Expires.Value.ToString("yyyy-MM-dd'T'HH:mm:sszzz"));
        decimal amount = Dec(b["amount"]) ?? pref.Total;
        if (amount <= 0) return MpError(400, "bad_request", "amount must be positive");
        if (pref.OrderId == null) {
            pref.OrderId = ++nextOrder;
            orders[pref.OrderId.Value] = new Order { Id = pref.OrderId.Value, PreferenceId = id, Total = pref.Total, Created = Now() };
        }
        var j = pref.Json;
        var src = new JsonObject { ["description"] = j["items"]?[0]?["title"]?.DeepClone(), ["external_reference"] = j["external_reference"]?.DeepClone(),
            ["payment_method_id"] = "account_money", ["installments"] = 1, ["payer"] = j["payer"]?.DeepClone(),
            ["notification_url"] = j["notification_url"]?.DeepClone(), ["statement_descriptor"] = j["statement_descriptor"]?.DeepClone(),
            ["binary_mode"] = j["binary_mode"]?.DeepClone() };
        var p = NewPayment(src, amount, status == "approved", pref.OrderId);
        orders[pref.OrderId.Value].Payments.Add((long)p["id"]);
        var answer = new JsonObject { ["payment_id"] = p["id"].DeepClone(), ["merchant_order_id"] = pref.OrderId, ["preference_id"] = id,
            ["status"] = p["status"].DeepClone(), ["transaction_amount"] = p["transaction_amount"].DeepClone() };
        string url = Str(j["notification_url"]);
        if (!string.IsNullOrEmpty(url)) {   // where MercadoPago would send its IPN notifications
            string sep = url.Contains('?') ? "&" : "?";
            answer["notifications"] = new JsonArray($"{url}{sep}topic=payment&id={p["id"]}", $"{url}{sep}topic=merchant_order&id={pref.OrderId}");
        }
        return J(answer);
    }
});

app.MapPost("/control/refund/{id:long}", async (HttpRequest r, long id) => {
    var b = await Body(r) ?? new JsonObject();
    return Refund(id, Dec(b["amount"]), true);
});

app.Run();

// Helpers.
static async Task<JsonObject> Body(HttpRequest r) {   // {} when empty, null when not a JSON object
    string s = await new StreamReader(r.Body).ReadToEndAsync();
    if (string.IsNullOrWhiteSpace(s)) return new JsonObject();
    try { return JsonNode.Parse(s) as JsonObject; } catch (System.Text.Json.JsonException) { return null; }
}
static string Str(JsonNode n) => n is JsonValue v ? (v.TryGetValue(out string s) ? s : v.ToJsonString()) : null;
static decimal? Dec(JsonNode n) {
    if (n is not JsonValue v) return null;
    if (v.TryGetValue(out decimal d)) return d;
    string s = v.TryGetValue(out string t) ? t : v.ToJsonString();
    return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : null;
}
static decimal N(decimal d) => d / 1.000000000000000000000000000000000m;   // drops trailing zeros: 100.00 -> 100
static string Now() => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz");

class Pref { public JsonObject Json; public decimal Total; public DateTimeOffset? Expires; public long? OrderId; }
class Order { public long Id; public string PreferenceId; public decimal Total; public string Created; public List<long> Payments = new List<long>(); }
