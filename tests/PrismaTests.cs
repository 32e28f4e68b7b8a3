/*
 * Drives the PrismaPay and PrismaRefund endpoints over HTTP and checks the rows they leave in the
 * database. Each test creates its own client through Db with a unique login and may arm the
 * gateway with ApproveNext. It then calls Pay or PrismaRefund through Api and reads balances,
 * movements, bonus rows and gateway logs back with SQL. A payment succeeds only when ApproveNext
 * ran just before it, so a test that skips the call exercises the rejection path. ResponseDesc is
 * checked by prefix, so expected messages may be shortened.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CasinoOL.Tests
{
    /// <summary>PrismaPay and PrismaRefund (LandeTixController.PrismaPay.cs, .PrismaRefund.cs) against the Prisma stand-in, which
    /// approves a payment only after approve-next: one collection, so no other test takes that approval.</summary>
    [Collection("Prisma")]
    public class PrismaTests
    {
        /// <summary>
        /// Arms the gateway for one approval. Call it immediately before each Pay that must
        /// succeed, as the refund and code tests do before every payment.
        /// </summary>
        static void ApproveNext() => Gateway.Control("approve-next", new { gateway = "prisma" });

        /// <summary>
        /// Amounts are strings with a decimal comma, so "150,50" credits 150.50. The dni is
        /// compared with the client's document number. Tests pass the login from Db.Unique, which
        /// NewClient also stores as DocumentNumber, so the card counts as the client's own. debit
        /// "1" marks a debit card and "0" a credit card.
        /// </summary>
        static JToken Pay(long id, string dni, string amount, string debit = "1", string card = "4507990000004905", string code = null)
        {
            var body = JObject.FromObject(new
            {
                IdClient = id, Amount = amount, card_number = card, card_expiration_month = "7", card_expiration_year = "30",
                security_code = "123", card_holder_name = "Juan Perez", dni_type = "dni", dni_number = dni, card_is_debit = debit
            });
            // BonusCode is added only when a code is given, so ordinary deposits send no such key
            // at all rather than a null.
            if (code != null) body["BonusCode"] = code;
            return Api.Post("PrismaPay", body);
        }

        static long Count(string sql, long id) => Db.Long(sql, ("@id", id));

        [Fact]
        public void PrismaPay_approved_credits_the_deposit_and_gives_the_first_deposit_bonus()
        {
            // An active FirstDeposit bonus valid for the current period, so the first approved
            // deposit has a bonus to assign.
            Db.Scalar(@"INSERT INTO Bonus (Name, Terms, Type, Status, AssignStartDate, AssignEndDate)
VALUES ('Bienvenida', 'x', 'FirstDeposit', 'Activo', '2020-01-01', '2099-01-01')");
            string user = Db.Unique("pri");
            long id = Db.NewClient(user, "x", balance: 100m);

            ApproveNext();
            Api.Expect(0, "PAGO OK, Transacción Aprobada", Pay(id, user, "150,50"));

            // The client starts with no movements, so the newest one is the deposit just made.
            long mvt = Db.LastMvt(id);
            // The starting balance of 100 plus 150,50 gives 250.50.
            Assert.Equal(250.50m, Db.Balance(id));
            Assert.Equal(1013L, Db.Long("SELECT IdOperation FROM MvtGame WHERE NoMvtGame = @n", ("@n", mvt)));
            // The movement records the balance before the credit, 100, not the balance after it.
            Assert.Equal(100m, Convert.ToDecimal(Db.Scalar("SELECT Balance FROM MvtGame WHERE NoMvtGame = @n", ("@n", mvt))));
            Assert.Equal(3L, Db.MvtStatus(mvt));
            // Only the first six and last four digits of the card are kept: 450799 and 4905 from
            // the card sent.
            Assert.Equal("4507994905", Db.Scalar("SELECT NroCard FROM MvtGameAccount WHERE NoMvtGame = @n AND Provider = 'Prisma'", ("@n", mvt)));
            // Exactly one bonus movement of any welcome-type bonus, so the deposit assigned no
            // more than one.
            Assert.Equal(1, Count(@"SELECT COUNT(*) FROM MvtBonus m JOIN Bonus b ON b.IdBonus = m.IdBonus
WHERE m.IdClient = @id AND b.Type IN ('Start', 'FirstDeposit', 'BonusWelcome')", id));
            var bono = Api.Post("GetBonos", new { IdClient = id.ToString() }).Single();
            // The assigned bonus starts at INICIAL with the deposited amount and nothing played
            // through.
            Assert.Equal(new[] { "INICIAL", "150,50", "0,00" }, new[] { "Status", "Amount", "PercentDone" }.Select(k => (string)bono[k]));
            // Gateway log lines carry the movement number as GST plus ten zero-padded digits, so
            // movement 42 appears as GST0000000042. Exactly two such lines are expected.
            Assert.Equal(2, Db.Long("SELECT COUNT(*) FROM GatewayLog WHERE Message LIKE @s", ("@s", $"%GST{mvt:D10}%")));
            // The full card number must never reach the gateway log.
            Assert.Equal(0, Db.Long("SELECT COUNT(*) FROM GatewayLog WHERE Message LIKE '%4507990000004905%'"));
        }

        [Fact]
        public void PrismaPay_rejected_leaves_the_credit_movement_in_error_and_the_balance_untouched()
        {
            string user = Db.Unique("prr");
            long id = Db.NewClient(user, "x", balance: 10m);

            // There is no ApproveNext here, so the gateway refuses this credit-card payment and
            // the endpoint answers code 1.
            Api.Expect(1, "PAGO con error : DENEGADA", Pay(id, user, "80", "0", "5399090000000009"));

            long mvt = Db.LastMvt(id);
            // The movement is still written, with the operation and status of the rejected path,
            // but no balance or bonus change follows.
            Assert.Equal(1014L, Db.Long("SELECT IdOperation FROM MvtGame WHERE NoMvtGame = @n", ("@n", mvt)));
            Assert.Equal(5L, Db.MvtStatus(mvt));
            Assert.Equal(10m, Db.Balance(id));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM MvtBonus WHERE IdClient = @id", id));
        }

        [Fact]
        public void PrismaPay_third_party_cards_need_the_client_option_of_their_kind()
        {
            string user = Db.Unique("prt");
            // This client may use someone else's credit card. The dni 99999999 differs from its
            // document number, so every payment below is third-party.
            long id = Db.NewClient(user, "x", "ThirdPartyCreditCard = 1");

            // With only the credit-card option set, a debit card is refused before any movement is
            // written.
            Api.Expect(2, "No puede usar una tarjeta de otra persona", Pay(id, "99999999", "10", "1"));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM MvtGame WHERE IdClient = @id", id));
            // A credit card passes the check and reaches the gateway, which refuses it for lack of
            // ApproveNext. This is the one movement counted at the end.
            Api.Expect(1, "PAGO con error", Pay(id, "99999999", "10", "0"));
            // Once the option is cleared, the same credit card is refused too.
            Db.Scalar("UPDATE ClientOptions SET ThirdPartyCreditCard = 0 WHERE IdClient = @id", ("@id", id));
            Api.Expect(2, "No puede usar una tarjeta de otra persona", Pay(id, "99999999", "10", "0"));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM MvtGame WHERE IdClient = @id", id));
        }

        [Fact]
        public void PrismaPay_refuses_unknown_clients_those_who_may_not_deposit_and_sales_over_the_segmentation()
        {
            // An id no client has is refused with code 1, ahead of the permission checks that
            // answer code 2.
            Api.Expect(1, "No existe el Cliente", Pay(999999999, "1", "10"));
            string a = Db.Unique("prd"), b = Db.Unique("prd"), c = Db.Unique("prd");
            long noDeposit = Db.NewClient(a, "x", "CanDeposit = 0"), noCard = Db.NewClient(b, "x", "CanDepositCC = 0"), limited = Db.NewClient(c, "x");
            // MaxSale 100 caps a single deposit, and 100,01 exceeds it by one cent.
            Db.Scalar("INSERT INTO ClientSegmentation (IdClient, MaxSale) VALUES (@id, 100)", ("@id", limited));

            Api.Expect(2, "No tiene permitido realizar Depósitos", Pay(noDeposit, a, "10"));
            Api.Expect(2, "No tiene permitido realizar Depósitos Electrónicos", Pay(noCard, b, "10"));
            Api.Expect(2, "El monto supera el máximo de depósito permitido", Pay(limited, c, "100,01"));
            // None of the refusals writes a movement.
            Assert.Equal(0, Db.Long("SELECT COUNT(*) FROM MvtGame WHERE IdClient IN (@a, @b, @c)", ("@a", noDeposit), ("@b", noCard), ("@c", limited)));
        }

        [Fact]
        public void PrismaPay_card_and_payment_errors_of_the_gateway()
        {
            string user = Db.Unique("pre");
            long id = Db.NewClient(user, "x");

            // A four-digit card fails before a movement is written and answers code 1.
            Api.Expect(1, "Error al procesar el pago", Pay(id, user, "10", card: "4507"));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM MvtGame WHERE IdClient = @id", id));
            // A zero amount reaches the gateway, which rejects the parameter. The movement exists
            // and ends in status 5, the same status as a denied payment.
            Api.Expect(2, "Errror en pago : invalid_request_error - invalid_param : amount", Pay(id, user, "0"));
            Assert.Equal(5L, Db.MvtStatus(Db.LastMvt(id)));
        }

        [Fact]
        public void PrismaPay_with_a_code_after_the_first_deposit_gives_the_code_bonus_and_its_point_of_sale()
        {
            string user = Db.Unique("prc"), code = Db.Unique("P");
            long id = Db.NewClient(user, "x");
            // A BonusCode-type bonus tied to point of sale 77. The insert and LAST_INSERT_ID share
            // one command, so the id read back belongs to this row.
            long bonus = Db.Long(@"INSERT INTO Bonus (Name, Terms, BonusCode, Type, Status, AssignStartDate, AssignEndDate, IdPointSale)
VALUES ('Código', 'x', @c, 'BonusCode', 'Activo', '2020-01-01', '2099-01-01', 77); SELECT LAST_INSERT_ID();", ("@c", code));

            ApproveNext();
            // A first deposit without a code, so the coded deposit that follows is not the
            // client's first.
            Api.Expect(0, "PAGO OK", Pay(id, user, "100"));
            ApproveNext();
            Api.Expect(0, "PAGO OK", Pay(id, user, "50", code: code));

            // The client began at 0, so 100 plus 50 is 150.
            Assert.Equal(150m, Db.Balance(id));
            Assert.Equal(1, Db.Long("SELECT COUNT(*) FROM MvtBonus WHERE IdClient = @id AND IdBonus = @b", ("@id", id), ("@b", bonus)));
            // The bonus's point of sale is copied to the client.
            Assert.Equal(77L, Count("SELECT IdPointSale FROM ClientPointSale WHERE IdClient = @id", id));
        }

        [Fact]
        public void PrismaRefund_returns_the_deposit_once_and_takes_it_off_the_balance()
        {
            string user = Db.Unique("prf");
            long id = Db.NewClient(user, "x", balance: 5m);
            ApproveNext();
            Api.Expect(0, "PAGO OK", Pay(id, user, "200"));
            long deposit = Db.LastMvt(id);

            // NoOperation is the deposit's movement number as a string, and the client is named by
            // login rather than id.
            Api.Expect(0, "Refund OK! approved", Api.Post("PrismaRefund", new { UserName = user, NoOperation = deposit.ToString() }));

            long refund = Db.LastMvt(id);
            // 5 before, plus the 200 deposit, minus the 200 refund, gives 5 again.
            Assert.Equal(5m, Db.Balance(id));
            // The refunded deposit moves to status 7.
            Assert.Equal(7L, Db.MvtStatus(deposit));
            Assert.Equal(1063L, Db.Long("SELECT IdOperation FROM MvtGame WHERE NoMvtGame = @n", ("@n", refund)));
            Assert.Equal(200m, Convert.ToDecimal(Db.Scalar("SELECT Amount FROM MvtGame WHERE NoMvtGame = @n", ("@n", refund))));
            // The refund movement records the balance before it: 205.
            Assert.Equal(205m, Convert.ToDecimal(Db.Scalar("SELECT Balance FROM MvtGame WHERE NoMvtGame = @n", ("@n", refund))));
            Assert.Equal(3L, Db.MvtStatus(refund));

            // A second refund of the same deposit is refused by the gateway and the balance stays
            // at 5, so a deposit is returned only once.
            Api.Expect(2, "Errror en Refund : invalid_status_error - refunded", Api.Post("PrismaRefund", new { UserName = user, NoOperation = deposit.ToString() }));
            Assert.Equal(5m, Db.Balance(id));
        }

        [Fact]
        public void PrismaRefund_refuses_unknown_clients_and_what_is_not_their_Prisma_deposit()
        {
            string user = Db.Unique("prn"), other = Db.Unique("prn");
            long id = Db.NewClient(user, "x"), otherId = Db.NewClient(other, "x");
            // Writes a bare movement with the given operation straight to MvtGame, with no
            // MvtGameAccount row, and returns its number.
            long Mvt(long client, int op) => Db.Long(@"INSERT INTO MvtGame (IdClient, IdOperation, Amount, ProviderTransaccionId)
VALUES (@id, @op, 10, '1'); SELECT LAST_INSERT_ID();", ("@id", client), ("@op", op));
            // One movement belongs to the other client and carries 1013, the operation an approved
            // deposit showed in the first test. The other is the client's own movement with
            // operation 1010.
            string othersDeposit = Mvt(otherId, 1013).ToString(), mercadoPago = Mvt(id, 1010).ToString();

            // An unknown login is refused with code 1 before the movement is looked at.
            Api.Expect(1, "No existe el Cliente", Api.Post("PrismaRefund", new { UserName = "nadie" + user, NoOperation = othersDeposit }));
            // Another client's deposit is refused with the same message as a movement of the wrong
            // operation.
            Api.Expect(2, "Errror en Refund Operacion a cancelar no es una cargar por Prisma", Api.Post("PrismaRefund", new { UserName = user, NoOperation = othersDeposit }));
            Api.Expect(2, "Errror en Refund Operacion a cancelar no es una cargar por Prisma", Api.Post("PrismaRefund", new { UserName = user, NoOperation = mercadoPago }));
            // No refund movement with operation 1063 was written for the client.
            Assert.Equal(0, Count("SELECT COUNT(*) FROM MvtGame WHERE IdOperation = 1063 AND IdClient = @id", id));
        }
    }
}
