/*
 * Exercises the login endpoints end to end. Each test makes its own client through Db, calls the
 * service with Api.Post, and checks both the JSON reply and the rows the call leaves in the
 * database. No test depends on another's client, so they share no state and can run in any order.
 * Amounts come back as strings with a dot for thousands and a comma for decimals, so 1234.5 reads
 * "1.234,50".
 */
using System;
using Xunit;

namespace CasinoOL.Tests
{
    /// <summary>Login, ValidateUserLogin, AceptTerms and GetBalance (LandeTixController.cs).</summary>
    public class LoginTests
    {
        [Fact]
        public void Login_answers_the_client_data_and_writes_a_note()
        {
            string user = Db.Unique("log");
            long id = Db.NewClient(user, "Secreta1", balance: 1234.5m);

            var r = Api.Post("Login", new { UserName = user, Password = "Secreta1", IP = "10.1.1.1" });

            Assert.Equal(0, (int)r["ResponseCode"]);
            Assert.Equal(id, (long)r["IdClient"]);
            Assert.Equal("1.234,50", (string)r["Balance"]);
            Assert.Equal("Pérez", (string)r["LastName"]);
            Assert.Equal("Enable", (string)r["Status"]);
            Assert.Equal("La Plata", (string)r["AddTown"]);
            Assert.Equal("Argentina", (string)r["AddCountry"]);
            // The note ends with the caller's IP, which is why the LIKE pattern is anchored on it.
            // A count of exactly one shows the login wrote a single note.
            Assert.Equal(1, Db.Long("SELECT COUNT(*) FROM ClientNotes WHERE IdClient = @id AND Note LIKE '%10.1.1.1'", ("@id", id)));
            // A successful login sets the Online flag in the client's ClientOptions row.
            Assert.True(Convert.ToBoolean(Db.Scalar("SELECT Online FROM ClientOptions WHERE IdClient = @id", ("@id", id))));
        }

        [Fact]
        public void Login_rejects_unknown_users_and_wrong_passwords_and_closes_after_the_attempts()
        {
            string user = Db.Unique("att");
            long id = Db.NewClient(user, "Secreta1");

            // The codes seen here are 1 for an unknown user name, 3 for a wrong password while
            // attempts remain, and 4 once the account is refused.
            Assert.Equal(1, (int)Api.Post("Login", new { UserName = "nadie" + user, Password = "x" })["ResponseCode"]);
            Assert.Equal(3, (int)Api.Post("Login", new { UserName = user, Password = "mala" })["ResponseCode"]);
            Assert.Equal(3, (int)Api.Post("Login", new { UserName = user, Password = "mala" })["ResponseCode"]);
            // The third bad password already answers 4 and sets Closed. Two failures are therefore
            // tolerated before the account closes.
            Assert.Equal(4, (int)Api.Post("Login", new { UserName = user, Password = "mala" })["ResponseCode"]);
            Assert.True(Convert.ToBoolean(Db.Scalar("SELECT Closed FROM ClientOptions WHERE IdClient = @id", ("@id", id))));
            // Once Closed is set, even the right password is refused with 4, so the closing
            // outlasts the failed attempts.
            Assert.Equal(4, (int)Api.Post("Login", new { UserName = user, Password = "Secreta1" })["ResponseCode"]);
        }

        [Theory]
        [InlineData("Active = 0", "El usuario no se encuentra Activo")]
        [InlineData("Bloqued = 1", "El usuario se encuentra Bloqueado")]
        [InlineData("Disabled = 1", "El usuario se encuentra Deshabilitado")]
        public void Login_and_ValidateUserLogin_refuse_inactive_blocked_and_disabled_clients(string option, string message)
        {
            string user = Db.Unique("opt");
            // The option string goes to Db.NewClient as written, so each case turns off exactly
            // one condition on an otherwise normal client.
            long id = Db.NewClient(user, "Secreta1", option);

            var r = Api.Post("Login", new { UserName = user, Password = "Secreta1" });
            Assert.Equal(4, (int)r["ResponseCode"]);
            Assert.Equal(message, (string)r["ResponseDesc"]);
            // A refused login still writes one note for the client.
            Assert.Equal(1, Db.Long("SELECT COUNT(*) FROM ClientNotes WHERE IdClient = @id", ("@id", id)));
            // ValidateUserLogin refuses the same three states with code 4 without needing a
            // password.
            Assert.Equal(4, (int)Api.Post("ValidateUserLogin", new { UserName = user })["ResponseCode"]);
        }

        [Fact]
        public void ValidateUserLogin_knows_active_and_unknown_users()
        {
            string user = Db.Unique("val");
            Db.NewClient(user, "Secreta1");
            Assert.Equal(0, (int)Api.Post("ValidateUserLogin", new { UserName = user })["ResponseCode"]);
            Assert.Equal(1, (int)Api.Post("ValidateUserLogin", new { UserName = "nadie" + user })["ResponseCode"]);
        }

        [Fact]
        public void AceptTerms_marks_the_terms_accepted()
        {
            string user = Db.Unique("ter");
            long id = Db.NewClient(user, "Secreta1", "TermsAccepted = 0");
            // The expected text is read from the parameter row, so the assertion follows whatever
            // that row holds.
            string terms = (string)Db.Scalar("SELECT Value FROM AplicationParameter WHERE IdAplication = 14 AND Name = 'Terms'");

            var before = Api.Post("Login", new { UserName = user, Password = "Secreta1" });
            // Until the terms are accepted, a correct login answers the Status "AceptTerms" and
            // carries the terms text in ResponseDesc.
            Assert.Equal("AceptTerms", (string)before["Status"]);
            Assert.Equal(terms, (string)before["ResponseDesc"]);

            Assert.Equal(0, (int)Api.Post("AceptTerms", new { UserName = user })["ResponseCode"]);
            // Accepting writes one note starting with "Aceptacion", and the next login reports
            // "Enable".
            Assert.Equal(1, Db.Long("SELECT COUNT(*) FROM ClientNotes WHERE IdClient = @id AND Note LIKE 'Aceptacion%'", ("@id", id)));
            Assert.Equal("Enable", (string)Api.Post("Login", new { UserName = user, Password = "Secreta1" })["Status"]);
            // An unknown user name answers 1, as in Login and ValidateUserLogin.
            Assert.Equal(1, (int)Api.Post("AceptTerms", new { UserName = "nadie" + user })["ResponseCode"]);
        }

        [Fact]
        public void GetBalance_without_a_bonus()
        {
            long id = Db.NewClient(Db.Unique("bal"), "x", balance: 1500m);
            // With 200 blocked out of 1500, Casheable is 1500 - 200 = 1300, while Real stays the
            // full balance.
            Db.Scalar("UPDATE Balance SET AmountBloqued = 200 WHERE IdClient = @id", ("@id", id));

            var r = Api.Post("GetBalance", new { IdClient = id.ToString() });
            Assert.Equal("1.500,00", (string)r["Real"]);
            Assert.Equal("1.300,00", (string)r["Casheable"]);
            Assert.Equal("0,00", (string)r["Bonus"]);
            // With no bonus movement, Bonus is zero and BonusStatus reads "No disponible".
            Assert.Equal("No disponible", (string)r["BonusStatus"]);
        }

        [Fact]
        public void GetBalance_with_an_active_bonus_and_for_a_bad_id()
        {
            long id = Db.NewClient(Db.Unique("bon"), "x", balance: 100m);
            // This Bonus row only gives MvtBonus a valid IdBonus. Its Disabled status doesn't keep
            // the ACTIVO movement out of the balance below.
            long bonus = Db.Long(@"INSERT INTO Bonus (Name, Terms, Type, Status, AssignStartDate, AssignEndDate)
VALUES ('Bienvenida', 'x', 'Start', 'Disabled', '2020-01-01', '2099-01-01'); SELECT LAST_INSERT_ID();");
            Db.Scalar(@"INSERT INTO MvtBonus (IdBonus, IdClient, Status, DateAssign, Amount, AmountCurrent, AmountFree, AmountPlay)
VALUES (@b, @id, 'ACTIVO', NOW(), 50, 40, 200, 50)", ("@b", bonus), ("@id", id));

            // Bonus is AmountCurrent, 40. Balance is real plus bonus, 100 + 40 = 140. PercentDone
            // is 50 of the 200 in AmountFree, so 25.
            var r = Api.Post("GetBalance", new { IdClient = id.ToString() });
            Assert.Equal("ACTIVO", (string)r["BonusStatus"]);
            Assert.Equal("40,00", (string)r["Bonus"]);
            Assert.Equal("140,00", (string)r["Balance"]);
            Assert.Equal("25,00", (string)r["PercentDone"]);

            // A non-numeric id answers a zeroed reply, with IdClient 0 and an empty BonusStatus,
            // rather than an error code.
            var zero = Api.Post("GetBalance", new { IdClient = "abc" });
            Assert.Equal(0, (long)zero["IdClient"]);
            Assert.Equal("0,00", (string)zero["Real"]);
            Assert.Equal("", (string)zero["BonusStatus"]);
        }
    }
}
