namespace GST.Core.Teller
{
    /// <summary>
    /// A kind of operation of the teller and of the client accounts (row of TypeOperation).
    /// </summary>
    public class TypeOperation
    {
        /// <summary>
        /// Operation ids. Names that fill the same role share one id.
        /// </summary>
        public enum enOperation
        {
            /// <summary>A deposit through MercadoPago.</summary>
            DepositOL = 1010,
            Accounting_DepositMP = 1010,
            /// <summary>The purchase online through MercadoPago whose taxes the front end shows beforehand.</summary>
            MPCompraOnline = 1011,
            /// <summary>A prize of a fixed-odds game paid to the client.</summary>
            vtaJuegoFijoPayment = 1040
        }
    }
}
