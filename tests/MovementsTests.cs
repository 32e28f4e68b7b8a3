/*
 * Checks withdrawals, their cancellation, the client histories and the address lists against the
 * running service and its database. The Pay and Cancel helpers post the user name and password
 * with each call. The tests then read balances and movement statuses through Db. Histories return
 * amounts as strings with a leading " $ ", comma thousands and dot decimals, unlike the comma
 * decimals of the requests. Each test creates its own clients, so their order doesn't matter.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CasinoOL.Tests
{
    /// <summary>Withdrawals, the client's histories and the address lists (LandeTixController.Withdrawal.cs,
    /// .WithdrawalCancelAndGameHistory.cs, .HistoriesAndAddressLists.cs).</summary>
    public class MovementsTests
    {
        /// <summary>
        /// Reads the numeric ResponseCode from a reply.
        /// </summary>
        static int Code(JToken reply) => (int)reply["ResponseCode"];

        static JToken Pay(string user, string amount, string password = "Secreta1") =>
            Api.Post("ClientPayTrans", new { UserName = user, Password = password, Amount = amount });

        static JToken Cancel(string user, long mvt, string password = "Secreta1") =>
            Api.Post("ClientPayTransCancel", new { UserName = user, Password = password, NoMvtGame = mvt.ToString() });

        [Fact]
        public void ClientPayTrans_takes_the_withdrawal_off_the_balance_and_mails_its_code()
        {
            string user = Db.Unique("pay");
            long id = Db.NewClient(user, "Secreta1", balance: 1000);

            var r = Api.Post("ClientPayTrans", new { UserName = user, Password = "Secreta1", Amount = "150,50" });

            long mvt = Db.LastMvt(id);
            Assert.Equal(0, (int)r["ResponseCode"]);
            Assert.Equal("Su Solicitud se realizó con éxito. El código de retiro es " + mvt + ".", (string)r["ResponseDesc"]);
            // 1000 - 150.50 = 849.50. The movement keeps the amount and the balance from before
            // the withdrawal.
            Assert.Equal(849.50m, Db.Balance(id));
            Assert.Equal(1060, Db.Long("SELECT IdOperation FROM MvtGame WHERE NoMvtGame = @n AND Amount = 150.50 AND Balance = 1000", ("@n", mvt)));
            // Without a segmentation limit, the withdrawal starts at status 1 and needs no
            // approval.
            Assert.Equal(1, Db.MvtStatus(mvt));
            Assert.Equal(1, Db.Long("SELECT COUNT(*) FROM ClientNotes WHERE IdClient = @id AND Note LIKE @n", ("@id", id), ("@n", "%retiro es " + mvt + ".")));
            // The withdrawal code in the note and in the mail is the movement number.
            Assert.Contains("El código de retiro es " + mvt, Mails.Last(user + "@mail.local"));

            // A mail that can't be sent after the withdrawal is made doesn't turn it into an error.
            string noMail = Db.Unique("pnm");
            long idNoMail = Db.NewClient(noMail, "Secreta1", balance: 1000);
            // An email without an at sign can't be delivered, yet the withdrawal still answers 0
            // and the balance still drops.
            Db.Scalar("UPDATE Clients SET Email = 'sin-arroba' WHERE IdClient = @id", ("@id", idNoMail));
            Assert.Equal(0, Code(Pay(noMail, "150,50")));
            Assert.Equal(849.50m, Db.Balance(idNoMail));
        }

        [Fact]
        public void ClientPayTrans_over_the_segmentation_limit_waits_for_approval()
        {
            string user = Db.Unique("seg");
            long id = Db.NewClient(user, "Secreta1", balance: 1000);
            Db.Scalar("INSERT INTO ClientSegmentation (IdClient, MaxPayNoApproval) VALUES (@id, 200)", ("@id", id));

            // A limit of 200 lets exactly 200 through at status 1, while 200,01 is over it and
            // goes to status 2.
            Assert.Equal(0, Code(Pay(user, "200")));
            Assert.Equal(1, Db.MvtStatus(Db.LastMvt(id)));
            var r = Pay(user, "200,01");
            Assert.StartsWith("Su solicitud se encuentra pendiente de aprobación.", (string)r["ResponseDesc"]);
            Assert.Equal(2, Db.MvtStatus(Db.LastMvt(id)));
            // The pending withdrawal is also taken off: 1000 - 200 - 200.01 = 599.99.
            Assert.Equal(599.99m, Db.Balance(id));
        }

        [Fact]
        public void ClientPayTrans_refuses_bad_clients_amounts_and_balances_without_moving_money()
        {
            string user = Db.Unique("ref");
            long id = Db.NewClient(user, "Secreta1", balance: 1000);
            string noCollect = Db.Unique("nco");
            Db.NewClient(noCollect, "Secreta1", "CanCollect = 0", 1000);

            // The codes seen here are 1 for an unknown user, 3 for a wrong password, and 4 for
            // CanCollect off.
            Assert.Equal(1, Code(Pay("nadie" + user, "150")));
            Assert.Equal(3, Code(Pay(user, "150", "mala")));
            Assert.Equal(4, Code(Pay(noCollect, "150")));
            // 5 covers both a non-numeric amount and 99,99. 100 passes this check further down, so
            // the minimum lies between them.
            Assert.Equal(5, Code(Pay(user, "abc")));
            Assert.Equal(5, Code(Pay(user, "99,99")));
            Assert.Equal("Saldo Insuficiente", (string)Pay(user, "1000,01")["ResponseDesc"]);
            // With 901 blocked, only 99 of the 1000 is available. 100 is therefore refused as
            // "Saldo Disponible Insuficiente" although the balance covers it.
            Db.Scalar("UPDATE Balance SET AmountBloqued = 901 WHERE IdClient = @id", ("@id", id));
            Assert.Equal("Saldo Disponible Insuficiente", (string)Pay(user, "100")["ResponseDesc"]);
            Assert.Equal(1000m, Db.Balance(id));
            // No refusal writes a movement or moves the balance.
            Assert.Equal(0, Db.Long("SELECT COUNT(*) FROM MvtGame WHERE IdClient = @id", ("@id", id)));
        }

        [Fact]
        public void ClientPayTransCancel_cancels_a_recent_withdrawal()
        {
            string user = Db.Unique("can");
            long id = Db.NewClient(user, "Secreta1", balance: 500);
            Pay(user, "200");
            long mvt = Db.LastMvt(id);

            // NoMvtGame is sent as a number here and as a string by Cancel, and the route accepts
            // both.
            Assert.Equal(0, Code(Api.Post("ClientPayTransCancel", new { UserName = user, Password = "Secreta1", NoMvtGame = mvt })));
            Assert.Equal(4, Db.MvtStatus(mvt));
            Assert.NotNull(Db.Scalar("SELECT DateTimeCancel FROM MvtGameAccount WHERE NoMvtGame = @n", ("@n", mvt)));
            // Cancelling sets status 4, stamps DateTimeCancel and returns the 200, bringing the
            // balance back to 500.
            Assert.Equal(500m, Db.Balance(id));
            // A second cancel is refused, and the 200 is not returned twice.
            Assert.Equal("Operación ya cancelada", (string)Cancel(user, mvt)["ResponseDesc"]);
            Assert.Equal(500m, Db.Balance(id));
        }

        [Fact]
        public void ClientPayTransCancel_refuses_missing_and_old_movements()
        {
            string user = Db.Unique("cno");
            long id = Db.NewClient(user, "Secreta1", balance: 500);
            Pay(user, "100");
            long mvt = Db.LastMvt(id);

            Assert.Equal(3, Code(Cancel(user, mvt, "mala")));
            Assert.Equal(2, Code(Cancel(user, 999999999)));
            // Another client's withdrawal, or the client's own pending deposit, is no withdrawal of theirs to cancel.
            string other = Db.Unique("cnx");
            long otherId = Db.NewClient(other, "Secreta1", balance: 500);
            // The movement number alone is not enough: another client's cancel is answered 2 like
            // an unknown number.
            Assert.Equal(2, Code(Cancel(other, mvt)));
            long deposit = Db.Long("INSERT INTO MvtGame (IdClient, IdOperation, Amount, Balance) VALUES (@id, 1010, 300, 400); SELECT LAST_INSERT_ID();", ("@id", id));
            Db.Scalar("INSERT INTO MvtGameAccount (NoMvtGame, Status) VALUES (@n, 1)", ("@n", deposit));
            // A pending deposit of operation 1010 can't be cancelled either. It stays at status 1,
            // and the balance stays at 500 - 100 = 400.
            Assert.Equal(2, Code(Cancel(user, deposit)));
            Assert.Equal(1, Db.MvtStatus(deposit));
            Assert.Equal(400m, Db.Balance(id));
            Assert.Equal(500m, Db.Balance(otherId));
            // Back-dating the withdrawal by 49 hours makes the cancel answer "Operacion en
            // proceso" and leaves status 1.
            Db.Scalar("UPDATE MvtGame SET TSMvt = TSMvt - INTERVAL 49 HOUR WHERE NoMvtGame = @n", ("@n", mvt));
            Assert.Equal("Operacion en proceso", (string)Cancel(user, mvt)["ResponseDesc"]);
            Assert.Equal(1, Db.MvtStatus(mvt));
        }

        [Fact]
        public void ClientOp_lists_the_operations_with_fixed_game_prizes_after_tax()
        {
            string user = Db.Unique("ops");
            long id = Db.NewClient(user, "Secreta1", balance: 1000);
            // This approved operation 1040 of 1000 is listed at 690 as "Pago de juego fijo".
            long prize = Db.Long("INSERT INTO MvtGame (IdClient, IdOperation, Amount, Balance) VALUES (@id, 1040, 1000, 0); SELECT LAST_INSERT_ID();", ("@id", id));
            Db.Scalar("INSERT INTO MvtGameAccount (NoMvtGame, Status) VALUES (@n, 3)", ("@n", prize));
            Pay(user, "250");

            var ops = Api.Post("ClientOp", new { IdClient = id }).ToList();

            // The newest movement comes first: the withdrawal from 1000 to 750, still "Pendiente".
            Assert.Equal(2, ops.Count);
            Assert.Equal(new[] { "Retiro", "Pendiente", " $ 250.00", " $ 1,000.00", " $ 750.00" },
                new[] { "Operation", "Status", "Amount", "InitBalance", "EndBalance" }.Select(k => (string)ops[0][k]));
            Assert.Equal(new[] { prize.ToString(), "Pago de juego fijo", "Aprobado", " $ 690.00", " $ 1,000.00" },
                new[] { "NoMvtGame", "Operation", "Status", "Amount", "EndBalance" }.Select(k => (string)ops[1][k]));
            // An unknown client gives an empty list rather than an error.
            Assert.Empty(Api.Post("ClientOp", new { IdClient = id + 1000000 }));
        }

        [Fact]
        public void ClientMvt_lists_the_game_sessions()
        {
            long id = Db.NewClient(Db.Unique("gms"), "Secreta1");
            Db.Scalar(@"INSERT INTO GameSession (IdClient, Manufacturer, GameName, DateStart, DateEnd, Bet, Pay, Games, InitBalance, EndBalance)
VALUES (@id, 'Pragmatic', 'Sweet Bonanza', '2025-03-01 10:00:00', '2025-03-01 11:02:03', 300, 450.5, 25, 1000, 1150.5)", ("@id", id));

            var s = Api.Post("ClientMvt", new { IdClient = id }).Single();

            // TsMvt is day/month/year. Duration is DateEnd - DateStart, 01:02:03. Amount is paid
            // minus bet, 450.50 - 300 = 150.50.
            Assert.Equal(new[] { "01/03/2025 10:00:00", "01:02:03", "Pragmatic", "Sweet Bonanza", " $ 300.00", " $ 450.50", "25", " $ 150.50", " $ 1,150.50" },
                new[] { "TsMvt", "Duration", "Manufacturer", "Game", "Bet", "Paid", "GamesPlayed", "Amount", "EndBalance" }.Select(k => (string)s[k]));
            // A non-numeric id gives an empty list.
            Assert.Empty(Api.Post("ClientMvt", new { IdClient = "x" }));
        }

        [Fact]
        public void ClientMvtSport_lists_the_sport_bets_with_their_states_translated()
        {
            long id = Db.NewClient(Db.Unique("spt"), "Secreta1");
            Db.Scalar(@"INSERT INTO SportBet (IdClient, ProviderGameplayId, BetName, TSMvtBet, LastMvt, LastStatus, Bet, Pay, InitBalance) VALUES
(@id, 'B1', 'Boca - River: Boca', '2025-03-02 20:00:00', '2025-03-02 22:00:00', 'AwardWinnings - Won', 100, 250, 1000),
(@id, 'B2', 'Final: empate', '2025-03-03 20:00:00', NULL, 'PlaceBet - Open', 50, NULL, 1150)", ("@id", id));

            // The newest bet comes first. "PlaceBet - Open" reads "Apuesta Abierta" and
            // "AwardWinnings - Won" reads "Apuesta Ganada".
            var bets = Api.Post("ClientMvtSport", new { IdClient = id }).ToList();

            // An unpaid bet has an empty payment time and a Paid of " $ 0.00".
            Assert.Equal(new[] { "B2", "Apuesta Abierta", "", " $ 0.00" }, new[] { "IdBet", "Estado", "TsMvtPago", "Paid" }.Select(k => (string)bets[0][k]));
            Assert.Equal(new[] { "B1", "Apuesta Ganada", "Boca - River: Boca", " $ 100.00", " $ 250.00" },
                new[] { "IdBet", "Estado", "Apuesta", "Bet", "Paid" }.Select(k => (string)bets[1][k]));
            Assert.Empty(Api.Post("ClientMvtSport", new { IdClient = id + 1000000 }));
        }

        [Fact]
        public void Address_lists_show_only_the_allowed_rows_and_default_to_Argentina_and_Buenos_Aires()
        {
            // Only country 12 is listed, flagged as the default.
            Assert.Equal("12:Argentina:True", string.Join(",", Api.Post("GetCountries", new { }).Select(c => $"{c["Code"]}:{c["Desc"]}:{c["Default"]}")));
            // Without IdCountry, states 1 and 2 are listed. Country 13 gives none, whether sent as
            // a string or a number.
            Assert.Equal("1,2", string.Join(",", Api.Post("GetState", new { }).Select(c => c["Code"])));
            Assert.Empty(Api.Post("GetState", new { IdCountry = "13" }));
            Assert.Empty(Api.Post("GetState", new { IdCountry = 13 }));
            // Without IdState, cities 1 and 2 are listed. State 2 gives only city 3, as a string
            // or a number, and state 3 gives none.
            Assert.Equal("1,2", string.Join(",", Api.Post("GetCity", new { }).Select(c => c["Code"])));
            Assert.Equal("3:Villa Carlos Paz", string.Join(",", Api.Post("GetCity", new { IdState = "2" }).Select(c => $"{c["Code"]}:{c["Desc"]}")));
            Assert.Equal("3", string.Join(",", Api.Post("GetCity", new { IdState = 2 }).Select(c => c["Code"])));
            Assert.Empty(Api.Post("GetCity", new { IdState = "3" }));
        }
    }
}
