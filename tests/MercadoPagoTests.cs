/*
 * Drives the MercadoPago deposit flows against the gateway and the database. The service creates a
 * movement and a payment preference. The test then pays it through Gateway.Control as a buyer
 * would and posts the notification URLs the gateway hands back. Finally it checks balances,
 * movement and teller statuses, and bonus rows. The static helpers wrap the repeated queries and
 * calls, so each test reads as request, payment, notification and assertions. The class is in the
 * Taxes collection because one test inserts a Tax row for operation 1010. xUnit doesn't run tests
 * of one collection in parallel, so that row can't reach the deposits of another test in the same
 * collection.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CasinoOL.Tests
{
    /// <summary>MercadoPago deposits, notifications and webhook (LandeTixController.MPWebHook.cs, .MPCallbackAndParams.cs,
    /// .MercadoPago*.cs) against the gateway stand-in; in the Taxes collection for the tax rows of operation 1010.</summary>
    [Collection("Taxes")]
    public class MercadoPagoTests
    {
        /// <summary>Pays the preference as a buyer would, then posts MercadoPago's notification (0 payment, 1 merchant_order).</summary>
        static JObject PayAndNotify(string preference, string status, decimal? amount = null, int topic = 1)
        {
            // The control reply holds payment_id and a list of notification URLs. topic picks
            // which one is posted: 0 for the payment, 1 for the merchant order.
            JObject r = Gateway.Control("pay-preference/" + preference, new { status, amount });
            // EnsureSuccessStatusCode makes a failing notification fail the test here, instead of
            // showing up later as a wrong balance.
            Api.Send((string)r["notifications"][topic], new { }).EnsureSuccessStatusCode();
            return r;
        }

        static JObject Preference(string id) => JObject.Parse(Gateway.Http.GetStringAsync("checkout/pay/" + id).Result);
        /// <summary>
        /// ?? 0m covers a null scalar, so a missing row or sum reads as zero.
        /// </summary>
        static decimal Dec(string sql, long n) => Convert.ToDecimal(Db.Scalar(sql, ("@n", n)) ?? 0m);
        /// <summary>
        /// Sums the teller items linked to a movement through MvtGameAccount. cond narrows them;
        /// for example " AND i.IdValue = 4" selects the tax item.
        /// </summary>
        static decimal Items(long mvt, string cond = "") =>
            Dec("SELECT SUM(i.Amount) FROM MvtTellerItem i JOIN MvtGameAccount a ON a.NoMvtTeller = i.NoMvtTeller WHERE a.NoMvtGame = @n" + cond, mvt);
        static long Of(string sql, long n) => Db.Long(sql, ("@n", n));
        static long TellerStatus(long mvt) => Of("SELECT t.Status FROM MvtTeller t JOIN MvtGameAccount a ON a.NoMvtTeller = t.NoMvtTeller WHERE a.NoMvtGame = @n", mvt);
        /// <summary>
        /// Creates an ACTIVE bonus of the given type and code, then applies targets as a raw SET
        /// clause. Callers use it to restrict the bonus by age, sex, minimum payment or point of
        /// sale. The default leaves the bonus for every point of sale.
        /// </summary>
        static long Bonus(string type, string code, string targets = "IdPointSale = NULL")
        {
            long b = Db.Long(@"INSERT INTO Bonus (Name, Terms, BonusCode, Type, Status, AssignStartDate, AssignEndDate)
VALUES ('Bono', 'x', @c, @t, 'ACTIVE', '2020-01-01', '2099-01-01'); SELECT LAST_INSERT_ID();", ("@c", code), ("@t", type));
            Db.Scalar("UPDATE Bonus SET " + targets + " WHERE IdBonus = @b", ("@b", b));
            return b;
        }
        /// <summary>
        /// Bonuses made here are disabled in finally blocks rather than left ACTIVE, so they can't
        /// apply to deposits made later.
        /// </summary>
        static void Disable(params long[] bonuses) { foreach (long b in bonuses) Db.Scalar("UPDATE Bonus SET Status = 'Disabled' WHERE IdBonus = @b", ("@b", b)); }

        /// <summary>
        /// The amount is sent as a string with a decimal comma, so "150,50" is meant as 150.50.
        /// </summary>
        static JToken Callback(long id, string amount) => Api.Post("MPCallback",
            new { token = "tok", issuer_id = "1", installments = "1", payment_method_id = "visa", Amount = amount, IDClient = id.ToString() });
        /// <summary>
        /// The client data is nested under Data, with BonusID beside it. A null device or bonus is
        /// still sent as a null field.
        /// </summary>
        static JToken Pay(string route, long id, string amount, object bonus = null, string device = null) =>
            Api.Post(route, new { Data = new { ClientID = id.ToString(), Email = "p@mail.local", Amount = amount, Device = device }, BonusID = bonus });

        [Fact]
        public void GetParams_returns_the_terms_and_the_limit()
        {
            JToken r = Api.Post("GetParams", new { });
            Assert.StartsWith("Acepto los Términos", (string)r["Terms"]);
            Assert.Equal("500000", (string)r["Limit"]);
        }

        [Fact]
        public void MPCallback_approved_credits_the_amount_with_its_cents()
        {
            long id = Db.NewClient(Db.Unique("mpc"), "x", balance: 10m);
            // approve-next makes the gateway approve the next payment. Without it, the callback
            // answers 2, as the rejected test shows.
            Gateway.Control("approve-next", new { gateway = "mercadopago" });
            Api.Expect(0, "PAGO OK", Callback(id, "150,50"));
            // 10 + 150.50 = 160.50, so the cents of the comma amount survive.
            Assert.Equal(160.50m, Db.Balance(id));
            Assert.Equal(1010L, Of("SELECT IdOperation FROM MvtGame WHERE NoMvtGame = @n", Db.LastMvt(id)));
            // The deposit is recorded as operation 1010 and ends in movement status 3.
            Assert.Equal(3L, Db.MvtStatus(Db.LastMvt(id)));
        }

        [Fact]
        public void MPCallback_rejected_keeps_an_error_movement_and_an_unknown_client_is_1()
        {
            long id = Db.NewClient(Db.Unique("mpr"), "x");
            // Without approve-next, the service answers 2 and keeps a movement in status 5 without
            // crediting it.
            Api.Expect(2, "PAGO ???", Callback(id, "20,25"));
            Assert.Equal(5L, Db.MvtStatus(Db.LastMvt(id)));
            Assert.Equal(0m, Db.Balance(id));
            Api.Expect(1, "No existe el Cliente", Callback(0, "10"));
        }

        [Fact]
        public void MPWebHook_takes_a_refunded_payment_off_the_balance_once_and_ignores_unknown_payments()
        {
            long id = Db.NewClient(Db.Unique("mpw"), "x", balance: 5m);
            Gateway.Control("approve-next", new { gateway = "mercadopago" });
            Callback(id, "100,50");
            // The gateway's payment id is stored in ProviderSessionId, and that is the id the
            // webhook is later called with.
            string payment = (string)Db.Scalar("SELECT ProviderSessionId FROM MvtGame WHERE IdClient = @id", ("@id", id));
            Gateway.Control("refund/" + payment, new { });
            // The same refund notification is posted twice. The balance drops by 100.50 only once,
            // back to 5, and the operation 1062 rows sum to 100.50 rather than 201.
            for (int i = 0; i < 2; i++) Api.Post("MPWebHook", new { type = "payment", action = "payment.updated", data = new { id = payment } });

            Assert.Equal(5m, Db.Balance(id));
            Assert.Equal(100.50m, Dec("SELECT SUM(Amount) FROM MvtGame WHERE IdClient = @n AND IdOperation = 1062", id));
            Api.Send("MPWebHook", new { type = "payment", action = "payment.updated", data = new { id = "7" } });
            // A payment id the service never stored creates no movement.
            Assert.Equal(0L, Db.Long("SELECT COUNT(*) FROM MvtGame WHERE ProviderSessionId = '7'"));
        }

        [Fact]
        public void MercadoPagoCreatePreference_makes_a_teller_movement_a_pending_deposit_and_its_preference()
        {
            long id = Db.NewClient(Db.Unique("mcp"), "x");
            JToken r = Api.Post("MercadoPagoCreatePreference", new { IdClient = id.ToString(), Amount = "200,50" });
            Api.Expect(0, "Preferencia de Pago iniciada", r);
            // The deposit waits as movement status 1 and teller status 1, with teller items that
            // sum to zero.
            long mvt = Db.LastMvt(id);
            Assert.Equal(1L, Db.MvtStatus(mvt));
            Assert.Equal(1L, TellerStatus(mvt));
            Assert.Equal(0m, Items(mvt));
            JObject pref = Preference((string)r["ResponseMP"]["PreferenceId"]);
            // The preference refers back to the movement through external_reference and charges
            // the comma amount as 200.5.
            Assert.Equal(mvt.ToString(), (string)pref["external_reference"]);
            Assert.Equal(200.5m, (decimal)pref["items"][0]["unit_price"]);
        }

        [Fact]
        public void PostMercadoPagoCreatePreference_withholds_the_tax_and_NotificationPayNew_credits_the_net_once_paid_in_full()
        {
            long id = Db.NewClient(Db.Unique("mpt"), "x"), mvt;
            // The 10% tax exists only while the preference is created. finally deletes it even if
            // the call throws, so it can't reach other deposits.
            long tax = Db.Long("INSERT INTO Tax (IdOperation, Name, ShortName, Percentage) VALUES (1010, 'Retención', 'RET', 10); SELECT LAST_INSERT_ID();");
            JToken r;
            try { r = Api.Post("PostMercadoPagoCreatePreference", new { IdClient = id.ToString(), Amount = "300" }); }
            finally { Db.Scalar("DELETE FROM Tax WHERE IdTax = @t", ("@t", tax)); }
            Api.Expect(0, "Preferencia de Pago iniciada", r);
            mvt = Db.LastMvt(id);
            // 300 less 10% leaves a movement of 270 and a -30 item with IdValue 4. All items still
            // sum to 0, so the other items add up to +30.
            Assert.Equal(270m, Dec("SELECT Amount FROM MvtGame WHERE NoMvtGame = @n", mvt));
            Assert.Equal(-30m, Items(mvt, " AND i.IdValue = 4"));
            Assert.Equal(0m, Items(mvt));

            string pref = (string)r["ResponseMP"]["PreferenceId"];
            // A payment of 100 notified through topic 0 leaves the movement pending. After the
            // second 200 completes the 300, the merchant-order notification approves it and
            // credits the net 270.
            PayAndNotify(pref, "approved", 100m, 0);
            Assert.Equal(1L, Db.MvtStatus(mvt));
            PayAndNotify(pref, "approved", 200m);
            Assert.Equal(3L, Db.MvtStatus(mvt));
            Assert.Equal(2L, TellerStatus(mvt));
            Assert.Equal(270m, Db.Balance(id));
        }

        [Fact]
        public void CreatePreference_refuses_a_bad_bonus_code_a_client_who_may_not_deposit_and_an_unknown_client()
        {
            long id = Db.NewClient(Db.Unique("mcn"), "x", "CanDepositCC = 0");
            // The bad bonus code is answered even though this client may not deposit. The same
            // client is refused by the other route, which gets no code.
            Api.Expect(2, "Bóno inválido", Api.Post("MercadoPagoCreatePreference", new { IdClient = id.ToString(), Amount = "10", BonusCode = "NOPE" }));
            Api.Expect(2, "No tiene permitido", Api.Post("PostMercadoPagoCreatePreference", new { IdClient = id.ToString(), Amount = "10" }));
            Api.Expect(1, "No existe el Cliente", Api.Post("MercadoPagoCreatePreference", new { IdClient = "0", Amount = "10" }));
            // None of the refusals leaves a movement behind.
            Assert.Equal(0L, Of("SELECT COUNT(*) FROM MvtGame WHERE IdClient = @n", id));
        }

        [Fact]
        public void MercadoPagoPay_answers_the_preference_of_a_pending_deposit_and_keeps_the_device()
        {
            string user = Db.Unique("mpp");
            long id = Db.NewClient(user, "x");
            JToken r = Pay("MercadoPagoPay", id, "100,50", device: "android");
            Assert.Equal(0, (int)r["ResponseCode"]);
            long mvt = Db.LastMvt(id);
            Assert.Equal(mvt.ToString(), (string)r["ExternalReference"]);
            // NoAuxMVT is the teller movement linked to the deposit through MvtGameAccount.
            Assert.Equal(Of("SELECT NoMvtTeller FROM MvtGameAccount WHERE NoMvtGame = @n", mvt), (long)r["NoAuxMVT"]);
            Assert.Equal(user, (string)r["LandeTixID"]);
            // UrlPreference is the gateway's checkout path ending in the preference id.
            Assert.Equal("http://127.0.0.1:8082/checkout/pay/" + r["PreferenceId"], (string)r["UrlPreference"]);
            Assert.Equal(1L, Db.MvtStatus(mvt));
            // The device sent with the request is kept against the movement in MvtGameDevice.
            Assert.Equal("android", Db.Scalar("SELECT Device FROM MvtGameDevice WHERE NoMvtGame = @n", ("@n", mvt)));
        }

        [Fact]
        public void MercadoPagoPay_refuses_an_unknown_client_a_bonus_not_for_the_client_and_a_client_in_default()
        {
            long id = Db.NewClient(Db.Unique("mpk"), "x");   // a man born in 1990
            // Each bonus breaks one rule for this client: an age of 18 to 25, women only, and a
            // minimum payment of 1000.
            long young = Bonus("CODE", Db.Unique("Y"), "MinAge = 18, MaxAge = 25"), women = Bonus("CODE", Db.Unique("W"), "TargetSex = 'F'"),
                 big = Bonus("CODE", Db.Unique("M"), "MinAmountPay = 1000");
            try
            {
                Api.Expect(1, "No existe el Cliente", Pay("MercadoPagoPay", 0, "10"));
                // Both routes give the same answers, since the checks alternate between
                // MercadoPagoPay and MercadoPagoPayNew.
                Api.Expect(2, "El bono no existe", Pay("MercadoPagoPayNew", id, "10", 999999999));
                Api.Expect(2, "El bono no aplica a su edad", Pay("MercadoPagoPay", id, "10", young));
                Api.Expect(2, "El bono no aplica a su género", Pay("MercadoPagoPayNew", id, "10", women));
                Api.Expect(2, "El depósito no alcanza el monto mínimo", Pay("MercadoPagoPay", id, "100", big));
                // An unpaid ClientCharge refuses even a 0,5 deposit.
                Db.Scalar("INSERT INTO ClientCharge (IdClient, Amount, DateCharge) VALUES (@id, 50, NOW())", ("@id", id));
                Api.Expect(2, "Tiene cargos impagos", Pay("MercadoPagoPay", id, "0,5"));
                Assert.Equal(0L, Of("SELECT COUNT(*) FROM MvtGame WHERE IdClient = @n", id));
            }
            finally { Disable(young, women, big); }
        }

        [Fact]
        public void MercadoPagoNotificationPay_credits_a_paid_deposit_with_the_welcome_bonus_and_mails_a_duplicate_payment()
        {
            // welcome is an untargeted Start bonus with no code. The first paid deposit gives the
            // client an INICIAL MvtBonus row for it.
            long id = Db.NewClient(Db.Unique("mnp"), "x"), welcome = Bonus("Start", null);
            try
            {
                string pref = (string)Pay("MercadoPagoPay", id, "150")["PreferenceId"];
                long mvt = Db.LastMvt(id);
                PayAndNotify(pref, "approved");
                Assert.Equal(3L, Db.MvtStatus(mvt));
                Assert.Equal(2L, TellerStatus(mvt));
                Assert.Equal(150m, Db.Balance(id));
                Assert.Equal(1L, Of(@"SELECT COUNT(*) FROM MvtBonus m JOIN Bonus b ON b.IdBonus = m.IdBonus
WHERE m.IdClient = @n AND m.Status = 'INICIAL' AND b.Type IN ('Start', 'FirstDeposit', 'BonusWelcome')", id));

                // Paying the same preference again credits nothing, and the balance stays 150. A
                // mail whose body names the movement number reports the second payment id.
                string payment = (string)PayAndNotify(pref, "approved", 20m)["payment_id"];
                Assert.Equal(150m, Db.Balance(id));
                Assert.Contains("PaymentId/Operación (Mercado Pago): " + payment, Mails.Last("pagos@casino.local", "Nro. Mov: " + mvt + "<br/>"));
            }
            finally { Disable(welcome); }
        }

        [Fact]
        public void MercadoPagoNotificationPay_rejected_cancels_the_deposit_without_touching_the_balance()
        {
            long id = Db.NewClient(Db.Unique("mnr"), "x", balance: 7m);
            string pref = (string)Pay("MercadoPagoPay", id, "80")["PreferenceId"];
            // A rejected payment moves the deposit to status 4 and the teller movement to 3,
            // leaving the 7 untouched.
            PayAndNotify(pref, "rejected");
            Assert.Equal(4L, Db.MvtStatus(Db.LastMvt(id)));
            Assert.Equal(3L, TellerStatus(Db.LastMvt(id)));
            Assert.Equal(7m, Db.Balance(id));
        }

        [Fact]
        public void MercadoPagoNotificationPayNew_gives_the_requested_bonus_after_a_first_deposit_and_a_refund_takes_the_deposit_back()
        {
            long id = Db.NewClient(Db.Unique("mnn"), "x"), other = Db.NewClient(Db.Unique("mno"), "x");
            // Gives the client an earlier approved deposit of operation 1010 before the coded
            // deposit is made.
            Db.Scalar("INSERT INTO MvtGame (IdClient, IdOperation, Amount) VALUES (@id, 1010, 1); INSERT INTO MvtGameAccount (NoMvtGame, Status) VALUES (LAST_INSERT_ID(), 3)", ("@id", id));
            // The bonus carries point of sale 77, and crediting it later assigns the client to
            // that point of sale.
            long code = Bonus("CODE", Db.Unique("C"), "IdPointSale = 77");
            try
            {
                JToken r = Pay("MercadoPagoPayNew", id, "60", code.ToString());
                long mvt = long.Parse((string)r["ExternalReference"]);

                // Neither another movement's paid order nor a route naming another client approves the movement.
                string small = (string)PayAndNotify((string)Pay("MercadoPagoPayNew", other, "10")["PreferenceId"], "approved", null, 0)["payment_id"];
                Api.Send($"MercadoPagoNotificationPayNew/{id}/{mvt}?topic=payment&id={small}", new { }).EnsureSuccessStatusCode();
                JObject paid = Gateway.Control("pay-preference/" + (string)r["PreferenceId"], new { status = "approved" });
                Api.Send($"MercadoPagoNotificationPayNew/{other}/{mvt}?topic=payment&id={paid["payment_id"]}", new { }).EnsureSuccessStatusCode();
                // Neither mismatched notification moves mvt out of status 1 or credits the client.
                Assert.Equal(1L, Db.MvtStatus(mvt));
                Assert.Equal(0m, Db.Balance(id));
                Assert.Equal(10m, Db.Balance(other));

                // Only the movement's own notification URL credits the 60 and adds one MvtBonus
                // row for the requested bonus.
                Api.Send((string)paid["notifications"][0], new { }).EnsureSuccessStatusCode();
                string payment = (string)paid["payment_id"];
                Assert.Equal(60m, Db.Balance(id));
                Assert.Equal(1L, Db.Long("SELECT COUNT(*) FROM MvtBonus WHERE IdClient = @id AND IdBonus = @b", ("@id", id), ("@b", code)));
                Assert.Equal(77L, Of("SELECT IdPointSale FROM ClientPointSale WHERE IdClient = @n", id));

                // After the refund, the same route and payment id turn the approved movement to
                // status 4 and the teller to 3, and take the 60 back.
                Gateway.Control("refund/" + payment, new { });
                Api.Send($"MercadoPagoNotificationPayNew/{id}/{mvt}?topic=payment&id={payment}", new { }).EnsureSuccessStatusCode();
                Assert.Equal(4L, Db.MvtStatus(mvt));
                Assert.Equal(3L, TellerStatus(mvt));
                Assert.Equal(0m, Db.Balance(id));
            }
            finally { Disable(code); }
        }
    }
}
