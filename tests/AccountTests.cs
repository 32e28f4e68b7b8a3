/*
 * Drives the client-account and bonus endpoints through HTTP posts, then checks both the JSON
 * response codes and the rows those calls leave in the database. Each test starts from a client
 * whose user name, document number, cell phone and mail all come from one Db.Unique value, so
 * checks for taken data can collide on a single field on purpose. Activation and recovery codes
 * are read back from the Clients table or from the last mail sent to the client's address, and are
 * then posted again to the API. The class shares the "Taxes" collection, so xUnit never runs it at
 * the same time as other classes that add rows to the Tax table.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace CasinoOL.Tests
{
    /// <summary>Client accounts (LandeTixController.CreateClient.cs, .Activation.cs, .UpdateClient.cs,
    /// .AvailabilityAndUserRecovery.cs, .PasswordAndMercadoPagoTax.cs) and bonuses (LandeTixController.Bonus.cs).</summary>
    [Collection("Taxes")]
    public class AccountTests
    {
        /// <summary>
        /// Base64 image sent wherever the API accepts an image field (document front and back,
        /// photo); the checks only look at whether it is stored.
        /// </summary>
        const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        /// <summary>
        /// CreateClient body in which the document number, cell phone, user name and mail prefix
        /// are all the same user value. Two clients built from the same value therefore clash on
        /// every unique field at once.
        /// </summary>
        static Dictionary<string, string> NewClient(string user) => new Dictionary<string, string>
        {
            ["DocumentNumber"] = user, ["IdDocumentType"] = "1", ["Password"] = "Clave123", ["Email"] = user + "@mail.local",
            ["Name"] = "Ana", ["LastName"] = "Gómez", ["Sex"] = "F", ["BirthDate"] = "1990-04-03", ["DocumentExpirationDate"] = "",
            ["IdCivilStatus"] = "0", ["CountryBorn"] = "", ["CelPhone"] = user, ["Phone"] = "", ["AddAddress"] = "Calle 5",
            ["AddPC"] = "1900", ["CountryAddress"] = "12", ["IdState"] = "1", ["IdTown"] = "0", ["UserName"] = user
        };

        /// <summary>
        /// Lets the caller edit the default body before posting, asserts that the creation
        /// succeeded with code 0, and returns the new IdClient.
        /// </summary>
        static long Create(string user, Action<Dictionary<string, string>> change = null)
        {
            var body = NewClient(user);
            change?.Invoke(body);
            var r = Api.Post("CreateClient", body);
            Assert.Equal(0, (int)r["ResponseCode"]);
            return (long)r["IdClient"];
        }

        [Fact]
        public void CreateClient_registers_the_client_with_all_its_parts_and_mails_the_activation_code()
        {
            string user = Db.Unique("new");
            // Adding two document images and a point sale of 7 is what lets the checks below
            // expect two ClientDocuments rows and a ClientPointSale row.
            long id = Create(user, b => { b["DocumentFront"] = Png; b["DocumentBack"] = Png; b["PointSale"] = "7"; });

            Assert.Equal("I", Db.Scalar("SELECT Status FROM Clients WHERE IdClient = @id", ("@id", id)));
            Assert.Equal(1, Db.Long("SELECT COUNT(*) FROM ClientOptions WHERE IdClient = @id AND Active = 1", ("@id", id)));
            Assert.Equal(2, Db.Long("SELECT COUNT(*) FROM ClientProfiles WHERE IdClient = @id", ("@id", id)));
            Assert.Equal(2, Db.Long("SELECT COUNT(*) FROM ClientDocuments WHERE IdClient = @id", ("@id", id)));
            Assert.Equal(7, Db.Long("SELECT IdPointSale FROM ClientPointSale WHERE IdClient = @id", ("@id", id)));
            Assert.Equal(2, Db.Long("SELECT COUNT(*) FROM ClientNotes WHERE IdClient = @id", ("@id", id)));
            string code = (string)Db.Scalar("SELECT ActivationCode FROM Clients WHERE IdClient = @id", ("@id", id));
            Assert.Contains("<b>" + code + "</b>", Mails.Last(user + "@mail.local"));
            // Login already answers 0 while the status is still I, so activation is not needed
            // before logging in.
            Assert.Equal(0, (int)Api.Post("Login", new { UserName = user, Password = "Clave123" })["ResponseCode"]);
        }

        [Fact]
        public void CreateClient_refuses_taken_data_and_bad_input()
        {
            string user = Db.Unique("dup");
            Create(user);
            // Each probe starts from a fresh unique client, so only the one field the lambda
            // overwrites can collide with the client created above.
            int Code(Action<Dictionary<string, string>> change)
            {
                var body = NewClient(Db.Unique("oth"));
                change(body);
                return (int)Api.Post("CreateClient", body)["ResponseCode"];
            }
            Assert.Equal(1, Code(b => b["DocumentNumber"] = user));
            // Code 2 covers an empty user name as well as a user name or cell phone that is
            // already taken.
            Assert.Equal(2, Code(b => b["UserName"] = ""));
            Assert.Equal(2, Code(b => b["UserName"] = user));
            Assert.Equal(2, Code(b => b["CelPhone"] = user));
            Assert.Equal(3, Code(b => b["Email"] = user + "@mail.local"));
            var bad = NewClient(Db.Unique("bad"));
            // A birth date that cannot be parsed ends in the catch-all code 99, with the error
            // text after an "Error: " prefix.
            bad["BirthDate"] = "no es fecha";
            var r = Api.Post("CreateClient", bad);
            Assert.Equal(99, (int)r["ResponseCode"]);
            Assert.StartsWith("Error: ", (string)r["ResponseDesc"]);
        }

        [Fact]
        public void confirmUserName_activates_with_the_right_code_and_resendCode_mails_a_new_one()
        {
            string user = Db.Unique("con");
            long id = Create(user);
            Assert.Equal(1, (int)Api.Post("confirmUserName", new { userName = "x" + user, Code = "0000" })["ResponseCode"]);
            // The code is read after resendCode because resending may replace it. The mail must
            // contain the code that is stored now, in bold.
            Assert.Equal(0, (int)Api.Post("resendCode", new { userName = user })["ResponseCode"]);
            string code = (string)Db.Scalar("SELECT ActivationCode FROM Clients WHERE IdClient = @id", ("@id", id));
            Assert.NotNull(Mails.Last(user + "@mail.local", "<b>" + code + "</b>"));
            // A wrong code answers 3 and must leave the status at I.
            Assert.Equal(3, (int)Api.Post("confirmUserName", new { userName = user, Code = code + "X" })["ResponseCode"]);
            Assert.Equal("I", Db.Scalar("SELECT Status FROM Clients WHERE IdClient = @id", ("@id", id)));
            Assert.Equal(0, (int)Api.Post("confirmUserName", new { userName = user, Code = code })["ResponseCode"]);
            Assert.Equal("A", Db.Scalar("SELECT Status FROM Clients WHERE IdClient = @id", ("@id", id)));
        }

        [Fact]
        public void downUserName_deactivates_the_account_with_the_right_password()
        {
            string user = Db.Unique("dow");
            long id = Db.NewClient(user, "Clave123");
            // Code 3 means a wrong password. A successful call only clears the Active flag in
            // ClientOptions and sends a mail containing "desactivado".
            Assert.Equal(3, (int)Api.Post("downUserName", new { UserName = user, Password = "mala" })["ResponseCode"]);
            Assert.Equal(0, (int)Api.Post("downUserName", new { UserName = user, Password = "Clave123" })["ResponseCode"]);
            Assert.Equal(0, Db.Long("SELECT Active FROM ClientOptions WHERE IdClient = @id", ("@id", id)));
            Assert.NotNull(Mails.Last(user + "@mail.local", "desactivado"));
        }

        [Fact]
        public void UpdateClient_changes_the_data_and_replaces_given_images()
        {
            string user = Db.Unique("upd");
            long id = Db.NewClient(user, "Clave123");
            // Anonymous object, so the later variants are built with "with" expressions that
            // change one property each.
            var body = new { UserName = user, Password = "Clave123", Name = "Eva", LastName = "Ruiz", Sex = "F", Cbu = "0170", AliasCbu = "eva.ruiz", Photo = Png };
            var r = Api.Post("UpdateClient", body);
            Assert.Equal(0, (int)r["ResponseCode"]);
            Assert.Equal("Eva", (string)r["Name"]);
            Assert.Equal("F", (string)r["Sex"]);
            Assert.Equal("eva.ruiz", (string)Db.Scalar("SELECT AliasCBU FROM Clients WHERE IdClient = @id", ("@id", id)));
            Assert.True(Db.Long("SELECT LENGTH(Photo) FROM Clients WHERE IdClient = @id", ("@id", id)) > 0);
            // The password check (3) and the unknown user check (1) are the same codes the other
            // account endpoints use.
            Assert.Equal(3, (int)Api.Post("UpdateClient", body with { Password = "mala" })["ResponseCode"]);
            Assert.Equal(1, (int)Api.Post("UpdateClient", body with { UserName = "x" + user })["ResponseCode"]);

            // A sex of two letters fails the request, and its transaction does not stay open.
            object from = Db.Scalar("SELECT NOW()");
            // A two-letter sex makes the request fail at the HTTP level. The surrounding NOW()
            // readings bracket the moment its transaction could have started.
            Assert.False(Api.Send("UpdateClient", body with { Sex = "FF" }).IsSuccessStatusCode);
            object to = Db.Scalar("SELECT NOW()");
            long open = 1;
            // Polls InnoDB's open-transaction view up to 40 times, sleeping 250 ms after each
            // check, for about 10 seconds in total. The loop stops at the first count of zero,
            // which means no transaction from that time window is still open.
            for (int i = 0; i < 40 && open > 0; i++, System.Threading.Thread.Sleep(250))
                open = Db.Long("SELECT COUNT(*) FROM information_schema.innodb_trx WHERE trx_started BETWEEN @f AND @t", ("@f", from), ("@t", to));
            Assert.Equal(0, open);
        }

        [Fact]
        public void The_availability_checks_answer_free_or_taken()
        {
            string user = Db.Unique("ava");
            Db.NewClient(user, "Clave123");
            // Code 2 rejects a password that is free of the user-name clash but breaks the
            // password rule. Here "corta1" is short and "sinnumeros" has no digit, while
            // "Clave123" passes.
            Assert.Equal(2, (int)Api.Post("UserAvailable", new { UserName = "z" + user, Password = "corta1" })["ResponseCode"]);
            Assert.Equal(2, (int)Api.Post("UserAvailable", new { UserName = "z" + user, Password = "sinnumeros" })["ResponseCode"]);
            Assert.Equal(0, (int)Api.Post("UserAvailable", new { UserName = "z" + user, Password = "Clave123" })["ResponseCode"]);
            // For every availability route, 1 means the value belongs to an existing client and 0
            // means it is free. The "z" prefix yields values that no client has.
            Assert.Equal(1, (int)Api.Post("UserAvailable", new { UserName = user, Password = "Clave123" })["ResponseCode"]);
            Assert.Equal(1, (int)Api.Post("EmailAvailable", new { Email = user + "@mail.local" })["ResponseCode"]);
            Assert.Equal(0, (int)Api.Post("EmailAvailable", new { Email = "z" + user + "@mail.local" })["ResponseCode"]);
            Assert.Equal(1, (int)Api.Post("CellAvailable", new { CellPhone = user })["ResponseCode"]);
            Assert.Equal(0, (int)Api.Post("CellAvailable", new { CellPhone = "z" + user })["ResponseCode"]);
            Assert.Equal(1, (int)Api.Post("DocumentAvailable", new { DocumentNumber = user })["ResponseCode"]);
            Assert.Equal(0, (int)Api.Post("DocumentAvailable", new { DocumentNumber = "z" + user })["ResponseCode"]);
        }

        [Fact]
        public void UserRecovery_mails_the_user_name()
        {
            string user = Db.Unique("rec");
            Db.NewClient(user, "Clave123");
            // Code 3 is a malformed address, 1 an address that no client has, and 0 a sent mail
            // with the user name in bold.
            Assert.Equal(3, (int)Api.Post("UserRecovery", new { Email = "no-es-correo" })["ResponseCode"]);
            Assert.Equal(1, (int)Api.Post("UserRecovery", new { Email = "z" + user + "@mail.local" })["ResponseCode"]);
            Assert.Equal(0, (int)Api.Post("UserRecovery", new { Email = user + "@mail.local" })["ResponseCode"]);
            Assert.Contains("Su usuario es <b>" + user + "</b>", Mails.Last(user + "@mail.local"));
        }

        [Fact]
        public void Bonuses_are_listed_validated_accepted_and_cancelled_by_state()
        {
            // The bonus can be assigned from 2020 to 2099, so the current date always falls inside
            // the window and ValidateActiveBono finds the code.
            long id = Db.NewClient(Db.Unique("bon"), "x");
            string code = Db.Unique("C");
            long bonus = Db.Long(@"INSERT INTO Bonus (Name, Terms, BonusCode, Type, Status, AssignStartDate, AssignEndDate)
VALUES ('Código', 'Jugar \""x5\""', @c, 'CODE', 'ACTIVE', '2020-01-01', '2099-01-01'); SELECT LAST_INSERT_ID();", ("@c", code));
            // Each movement has AmountFree 500 and AmountPlay 125, and 125 out of 500 is the 25,00
            // percent expected below, written with a decimal comma.
            long Mvt(string status) => Db.Long(@"INSERT INTO MvtBonus (IdBonus, IdClient, Status, DateAssign, Amount, AmountFree, AmountPlay)
VALUES (@b, @id, @s, '2026-01-02', 100, 500, 125); SELECT LAST_INSERT_ID();", ("@b", bonus), ("@id", id), ("@s", status));
            long first = Mvt("INICIAL"), second = Mvt("PENDIENTE_CONFIRMAR");

            var list = Api.Post("GetBonos", new { IdClient = id.ToString() });
            Assert.Equal(2, ((Newtonsoft.Json.Linq.JArray)list).Count);
            // DateAssign 2026-01-02 comes back as day/month/year.
            Assert.Equal("02/01/2026", (string)list[0]["DateStart"]);
            Assert.Equal("25,00", (string)list[0]["PercentDone"]);
            Assert.Equal("Jugar 'x5'", (string)list[0]["Terms"]);

            Assert.Equal(0, (int)Api.Post("ValidateActiveBono", new { BonusCode = code })["ResponseCode"]);
            Assert.Equal(1, (int)Api.Post("ValidateActiveBono", new { BonusCode = code + "X" })["ResponseCode"]);

            // AceptBono only accepts a movement in state INICIAL and answers -2 for any other
            // state. CancelBono only accepts PENDIENTE_CONFIRMAR, so the movement that was just
            // accepted (now ACTIVO) is refused.
            Assert.Equal(-2, (int)Api.Post("AceptBono", new { NoMvt = second })["ResponseCode"]);
            Assert.Equal(0, (int)Api.Post("AceptBono", new { NoMvt = first })["ResponseCode"]);
            Assert.Equal("ACTIVO", Db.Scalar("SELECT Status FROM MvtBonus WHERE NoMvt = @n", ("@n", first)));
            Assert.Equal(-2, (int)Api.Post("CancelBono", new { NoMvt = first })["ResponseCode"]);
            Assert.Equal(0, (int)Api.Post("CancelBono", new { NoMvt = second })["ResponseCode"]);
            Assert.Equal("CANCELADO", Db.Scalar("SELECT Status FROM MvtBonus WHERE NoMvt = @n", ("@n", second)));
        }
    
        [Fact]
        public void PassRecovery_mails_a_new_password_that_logs_in_and_reopens_the_client()
        {
            string user = Db.Unique("pas");
            // The client starts closed and with three failed login attempts, so a successful
            // recovery can be seen clearing both.
            long id = Db.NewClient(user, "Clave123", "Closed = 1");
            Db.Scalar("INSERT INTO ClientLoginAttempts (IdClient, Attempts) VALUES (@id, 3)", ("@id", id));
            Assert.Equal(3, (int)Api.Post("PassRecovery", new { Email = "no-es-correo" })["ResponseCode"]);
            Assert.Equal(1, (int)Api.Post("PassRecovery", new { Email = "z" + user + "@mail.local" })["ResponseCode"]);
            // Code 2 means the mail exists but the given user name does not match it.
            Assert.Equal(2, (int)Api.Post("PassRecovery", new { Email = user + "@mail.local", UserName = "otro" })["ResponseCode"]);

            Assert.Equal(0, (int)Api.Post("PassRecovery", new { Email = user + "@mail.local", UserName = user })["ResponseCode"]);
            string mail = Mails.Last(user + "@mail.local", "nueva contraseña");
            // The new password is cut out of the mail text, between "nueva contraseña es <b>" and
            // the next "</b>".
            string password = mail.Split("nueva contraseña es <b>")[1].Split("</b>")[0];
            Assert.Equal(0, Db.Long("SELECT COUNT(*) FROM ClientLoginAttempts WHERE IdClient = @id", ("@id", id)));
            Assert.Equal(0, (int)Api.Post("Login", new { UserName = user, Password = password })["ResponseCode"]);
            // The old password stops working once recovery has replaced it.
            Assert.Equal(3, (int)Api.Post("Login", new { UserName = user, Password = "Clave123" })["ResponseCode"]);
        }

        [Fact]
        public void UpdatePass_changes_the_password_of_an_activated_client_that_follows_the_rule()
        {
            string user = Db.Unique("upp");
            long id = Db.NewClient(user, "Clave123");
            Assert.Equal(1, (int)Api.Post("UpdatePass", new { UserName = "z" + user, Password = "Clave123", NewPassword = "Nueva456" })["ResponseCode"]);
            // Nuevaa456 breaks the password rule (code 2) while Nueva456 is accepted, so the rule
            // depends on something that one extra letter changes.
            Assert.Equal(2, (int)Api.Post("UpdatePass", new { UserName = user, Password = "Clave123", NewPassword = "Nuevaa456" })["ResponseCode"]);
            Assert.Equal(3, (int)Api.Post("UpdatePass", new { UserName = user, Password = "mala", NewPassword = "Nueva456" })["ResponseCode"]);
            Assert.Equal(0, (int)Api.Post("UpdatePass", new { UserName = user, Password = "Clave123", NewPassword = "Nueva456" })["ResponseCode"]);
            Assert.Equal(0, (int)Api.Post("Login", new { UserName = user, Password = "Nueva456" })["ResponseCode"]);
            Db.Scalar("UPDATE Clients SET Status = 'I' WHERE IdClient = @id", ("@id", id));
            Assert.Equal(4, (int)Api.Post("UpdatePass", new { UserName = user, Password = "Nueva456", NewPassword = "Otra7890" })["ResponseCode"]);
        }

        [Fact]
        public void GetMercadoPagoTax_computes_the_withholding_of_the_online_purchase()
        {
            // With no matching Tax row, the call answers 0.
            Assert.Equal(0, (int)Api.Post("GetMercadoPagoTax", new { Amount = "1000,00" })["ResponseCode"]);
            // A 21 percent tax on 1000,00 gives TaxValue 210, and ToBuy is 1000 − 210 = 790. The
            // response code becomes 2 once a tax applies.
            long tax = Db.Long("INSERT INTO Tax (IdOperation, Name, ShortName, Percentage) VALUES (1011, 'Percepción IVA', 'IVA', 21); SELECT LAST_INSERT_ID();");
            try
            {
                var r = Api.Post("GetMercadoPagoTax", new { Amount = "1000,00" });
                Assert.Equal(2, (int)r["ResponseCode"]);
                Assert.Equal(210m, (decimal)r["TaxValue"]);
                Assert.Equal(790m, (decimal)r["ToBuy"]);
            }
            finally
            {
                // The tax row is removed even when an assertion fails, so later runs see no tax
                // again.
                Db.Scalar("DELETE FROM Tax WHERE IdTax = @t", ("@t", tax));
            }
        }
    }
}
