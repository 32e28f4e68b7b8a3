using System;
using System.Data.SqlClient;
using System.Globalization;
using GST.Core.FWK.DataAccess;
using GST.Core.AccessControl;

namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// A client of the casino online: the security client, with what only the casino needs.
    /// </summary>
    public class Client : GST.Core.Security.Client
    {
        /// <summary>
        /// Inserts the new client on its own connection and sets its IdClient.
        /// </summary>
        public void Create()
        {
            IdClient = Convert.ToInt64(new MsSQLServer(DataAccess.DSN).GetScalar(@"INSERT INTO dbo.Clients (UserLogin, Password, Name, LastName,
 LastNameMother, BirthDate, CreateDate, Sex, Status, IdDocumentType, DocumentNumber, DocumentExpirationDate, CBU, AliasCBU, ActivationCode,
 IdCasino, IdLevel, IdCountryBorn, IdCivilStatus, IdOcupation, Email, CellPhone, Phone, WelcomeCelPhone, WelcomePhone, WelcomeEmail,
 WelcomeMail, AddAddress, AddPC, IdTown, IdState, IdCountry, Photo, DocumentFront, DocumentBack, UserCreate)
VALUES (@UserLogin, @Password, @Name, @LastName, @LastNameMother, @BirthDate, CURRENT_TIMESTAMP, @Sex, @Status, @IdDocumentType,
 @DocumentNumber, @DocumentExpirationDate, @CBU, @AliasCBU, @ActivationCode, @IdCasino, @IdLevel, @IdCountryBorn, @IdCivilStatus,
 @IdOcupation, @Email, @CellPhone, @Phone, @WelcomeCelPhone, @WelcomePhone, @WelcomeEmail, @WelcomeMail, @AddAddress, @AddPC,
 @IdTown, @IdState, @IdCountry, @Photo, @DocumentFront, @DocumentBack, @UserCreate);
SELECT @@IDENTITY", Parameters()));
        }

        /// <summary>
        /// Whether a withdrawal of amount may go to be paid without approval: true unless the
        /// client's segmentation sets a lower MaxPayNoApproval.
        /// </summary>
        public static bool SegmentationCanPays(long idClient, decimal amount, DataServer ds)
        {
            decimal? max = SegmentationLimit("MaxPayNoApproval", idClient, ds);
            return max == null || amount <= max.Value;
        }

        /// <summary>
        /// Throws, with the message to show the client, when a deposit of amount goes over the
        /// client's segmentation MaxSale.
        /// </summary>
        public static void SegmentationCanSale(long idClient, decimal amount, DataServer ds)
        {
            decimal? max = SegmentationLimit("MaxSale", idClient, ds);
            if (max != null && amount > max.Value)
            {
                throw new Exception("El monto supera el máximo de depósito permitido para su cuenta: $ "
                    + max.Value.ToString("N2", new CultureInfo("eu-ES")) + ".");
            }
        }

        /// <summary>
        /// Whether the client has already loaded money: a deposit (MercadoPago or card) credited
        /// to the account. Read on its own connection.
        /// </summary>
        public static bool HasCharges(long idClient)
        {
            return Convert.ToInt32(new MsSQLServer(DataAccess.DSN).GetScalar(@"SELECT COUNT(*) FROM MvtGame m
INNER JOIN MvtGameAccount a ON a.NoMvtGame = m.NoMvtGame
WHERE m.IdClient = @IdClient AND m.IdOperation IN (@DepositOL, @DepTarjDeb, @DepTarjCre) AND a.Status = @Settled",
                new SqlParameter("@IdClient", idClient),
                new SqlParameter("@DepositOL", (short)GST.Core.Teller.TypeOperation.enOperation.DepositOL),
                new SqlParameter("@DepTarjDeb", (short)MvtGame.enOperation.DepTarjDeb),
                new SqlParameter("@DepTarjCre", (short)MvtGame.enOperation.DepTarjCre),
                new SqlParameter("@Settled", (int)MvtGameAccount.enStatus.Active))) > 0;
        }

        /// <summary>
        /// Whether the client owes charges not paid in full, pending or overdue (rows of
        /// ClientCharge); debt is what remains to pay of them. Read on its own connection.
        /// </summary>
        public static bool HasChargesNoPay(long idClient, out decimal debt)
        {
            object value = new MsSQLServer(DataAccess.DSN).GetScalar("SELECT SUM(Amount - AmountPaid) FROM ClientCharge WHERE IdClient = @IdClient AND AmountPaid < Amount",
                new SqlParameter("@IdClient", idClient));
            debt = value == null ? 0 : Convert.ToDecimal(value);
            return debt > 0;
        }

        /// <summary>
        /// A limit of the client's row of ClientSegmentation; null when it has none.
        /// </summary>
        private static decimal? SegmentationLimit(string column, long idClient, DataServer ds)
        {
            object value = (ds ?? new MsSQLServer(DataAccess.DSN)).GetScalar("SELECT " + column + " FROM ClientSegmentation WHERE IdClient = @IdClient",
                new SqlParameter("@IdClient", idClient));
            return value == null ? (decimal?)null : Convert.ToDecimal(value);
        }
    }
}
